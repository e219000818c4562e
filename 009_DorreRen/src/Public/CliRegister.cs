/*
 * Runs the license registration steps from a console instead of the GUI. Run reads the command
 * word, sends it to one of two flows, and then ends the process with exit code 0 or 1. The
 * register flow asks questions through ReadInput and AskYesNo and fills one RegisterModel. It
 * shows the answers back for confirmation and hands them to ApplyToFile to write the user
 * information file. The import flow checks the file, passes it to cESDBWrapperReg and restarts two
 * services, and both flows call Global.InitGlobal before doing anything else.
 */
using System;
using System.IO;
using DorreRen.Models;

namespace DorreRen.Public;

/// <summary>
/// 命令行方式的注册/导入许可文件(用于无图形界面的 Linux 服务器)。
/// 不带参数运行 DorreRen.sh 则进入图形界面,带参数则走本类的命令行流程。
/// </summary>
public static class CliRegister
{
    // 支持的 CAD 软件最大选择数
    private const int cstMaxCombo = 8;

    /// <summary>
    /// 解析命令行参数并执行。
    /// args[0]=命令(--register/-reg, --import/-import, --help/-h),args[1...] 依命令而定
    /// </summary>
    public static void Run(string[] args)
    {
        //命令参数前缀兼容多平台习惯:Linux/macOS 用 "-"(短名更常见)、Windows 用 "/",长命令也可写 "--xxx"
        string sCmd = args[0].TrimStart('-', '/').ToLower();

        if (sCmd == "register" || sCmd == "reg")
        {
            // Exit code 0 means the file was written; 1 covers both a cancelled confirmation and a
            // failure.
            Environment.Exit(ApplyRegister() ? 0 : 1);
            return;
        }
        if (sCmd == "import")
        {
            if (args.Length < 2)
            {
                Console.WriteLine("缺少许可文件路径。");
                ShowUsage();
                // Environment.Exit ends the process here, so args[1] below is only read when a
                // path was given.
                Environment.Exit(1);
            }
            Environment.Exit(ImportLicense(args[1]) ? 0 : 1);
            return;
        }

        //其他命令(含 help)显示帮助并退出
        ShowUsage();
        Environment.Exit(0);
    }

    /// <summary>
    /// 命令行模式的帮助信息
    /// </summary>
    private static void ShowUsage()
    {
        Console.WriteLine("用法: ./DorreRen.sh <命令> [参数]");
        Console.WriteLine("命令(前缀 - 、-- 或 / 均可, 如 -reg、/reg、--register、/help、-h):");
        Console.WriteLine("  reg | register      交互式申请注册，生成用户信息文件(发送给勤哲公司索取许可文件)");
        Console.WriteLine("  import <许可文件>    导入许可文件并重启服务");
        Console.WriteLine("  help | h            显示本帮助");
        Console.WriteLine("不带命令启动则进入图形界面。");
    }

    /// <summary>
    /// 命令行方式申请注册:收集用户信息并导出"用户信息文件"(同 KeyRegFrm.bttApplyRegister_Click)
    /// </summary>
    private static bool ApplyRegister()
    {
        Global.InitGlobal();

        RegisterModel oModel = new RegisterModel();

        Console.WriteLine("========== " + ResourceControl.LoadResString(38812, "申请注册") + " ==========");
        // Required, so ReadInput keeps asking until a non-blank line arrives and ends the process
        // if input runs out first.
        oModel.UserName = ReadInput(ResourceControl.LoadResString(38802, "用户名称") + "(必填)：", true);

        //许可用户数 或 无限用户版(二选一,同 GUI 的单选框互斥)
        while (true)
        {
            string s = ReadInput(ResourceControl.LoadResString(38803, "许可用户数") + "(正整数，回车=申请无限用户版)：", false);
            // An empty line, or end of input (which ReadInput turns into ""), selects the
            // unlimited edition, and UserNum is then left unset.
            if (s == "")
            {
                oModel.Unlimited = true;
                break;
            }
            if (Pubfunc.IsNumeric(s))
            {
                // The count is kept as the text typed; ApplyToFile parses it into an integer
                // later.
                oModel.UserNum = s;
                break;
            }
            Console.WriteLine(ResourceControl.LoadResString(38817, "请输入申请用户数(正整数)，或者勾选“申请无限用户版”。"));
        }

        // The default is no, so Enter or end of input gives false.
        oModel.Cluster = AskYesNo(ResourceControl.LoadResString(38829, "集群安装") + "(y/N)：", false);
        oModel.Feature = AskFeature();
        AskCax(oModel);

        //用户确认
        Console.WriteLine();
        Console.WriteLine(ResourceControl.LoadResString(38802, "用户名称") + ": " + oModel.UserName);
        if (oModel.Unlimited)
            Console.WriteLine(ResourceControl.LoadResString(38828, "申请无限用户版") + ": Y");
        else
            Console.WriteLine(ResourceControl.LoadResString(38803, "许可用户数") + ": " + oModel.UserNum);
        if (oModel.Cluster)
            Console.WriteLine(ResourceControl.LoadResString(38829, "集群安装") + ": Y");
        Console.WriteLine(ResourceControl.LoadResString(38833, "选择要购买的套餐") + ": " + ResourceControl.LoadResString(3126, "套餐") + oModel.Feature);
        Console.WriteLine(ResourceControl.LoadResString(38831, "选择要支持的 CAD 软件") + ": " + DescribeCax(oModel));

        // Declining here, or pressing Enter since the default is no, returns false, which Run
        // turns into exit code 1.
        if (!AskYesNo(ResourceControl.LoadResString(38812, "申请注册") + "? (y/N)：", false))
        {
            Console.WriteLine("已取消。");
            return false;
        }

        //导出"用户信息文件":先问保存路径(回车=当前目录 + 默认文件名)
        string sDefault = Path.Combine(Directory.GetCurrentDirectory(), MakeFileName(oModel));
        string sFile = ReadInput("申请文件保存路径(回车=" + sDefault + ")：", false);
        if (sFile == "")
            sFile = sDefault;
        return ApplyToFile(oModel, sFile);
    }

    /// <summary>
    /// 调用 CC241 把本机机器码等写入"用户信息文件"(同 KeyRegFrm.f_pmCA241)
    /// </summary>
    private static bool ApplyToFile(RegisterModel oModel, string sFile)
    {
        try
        {
            string sCax = GetCax(oModel);

            cESDBWrapperReg oDBWrap = new cESDBWrapperReg();
            int i_lUsrNum = 0;
            if (!oModel.Unlimited)
            {
                // When parsing fails, TryParse leaves i_lUsrNum at 0; in the unlimited case the
                // count also stays 0 and UserNum is never read.
                int.TryParse(oModel.UserNum.Trim(), out i_lUsrNum);
            }
            // Contact, Tel, Fax, Email, Address, ZipCode and Remark are never asked for in this
            // flow, so they pass whatever values a new RegisterModel holds.
            bool bRet = oDBWrap.CC241(oModel.UserName,
                                      oModel.Unlimited,
                                      i_lUsrNum,
                                      oModel.Contact,
                                      oModel.Tel,
                                      oModel.Fax,
                                      oModel.Email,
                                      oModel.Address,
                                      oModel.ZipCode,
                                      oModel.Remark,
                                      oModel.Cluster,
                                      sCax,
                                      Global.g_sVersion,
                                      oModel.Feature,
                                      sFile);
            if (bRet == false)
            {
                // On a false return, errDescription from the wrapper is the only failure detail
                // printed.
                Console.WriteLine(oDBWrap.errDescription);
                return false;
            }

            Console.WriteLine(ResourceControl.LoadResString(38820, "已成功导出用户信息文件，请将此文件通过电子邮件、传真或邮寄至勤哲公司以索取产品许可文件。详细手续请参见帮助。"));
            Console.WriteLine(sFile);
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
            return false;
        }
    }

    /// <summary>
    /// 询问套餐(下限 5)
    /// </summary>
    private static int AskFeature()
    {
        bool bSubmitSetNum5 = true;
        // bSubmitSetNum5 is fixed to true, so the accepted range is always 5 to cstMaxCombo (8).
        // For example, "6" returns 6, while "3", "9" or "abc" print the range and ask again.
        int lMin = bSubmitSetNum5 ? 5 : 0;
        string sPrompt = ResourceControl.LoadResString(38833, "选择要购买的套餐") + "(" + lMin + "-" + cstMaxCombo + "，回车=" + cstMaxCombo + ")：";
        while (true)
        {
            string s = ReadInput(sPrompt, false);
            if (s == "")
                return cstMaxCombo;
            if (int.TryParse(s, out int lVal) && lVal >= lMin && lVal <= cstMaxCombo)
                return lVal;
            Console.WriteLine("请输入 " + lMin + "-" + cstMaxCombo + " 之间的整数。");
        }
    }

    /// <summary>
    /// 询问要支持的 CAD 软件
    /// 输入: 0=AutoCad  1=Pro/E  2=SolidWorks,多个用逗号分隔;all 全选;回车=不选
    /// </summary>
    private static void AskCax(RegisterModel oModel)
    {
        string sPrompt = ResourceControl.LoadResString(38831, "选择要支持的 CAD 软件") + "(0=AutoCad 1=Pro/E 2=SolidWorks，多个用英文逗号分隔，all=全选，回车=不选)：";
        while (true)
        {
            string s = ReadInput(sPrompt, false);
            if (s == "")
                return;
            // Compared case-insensitively; "all" also sets AllChecked, which the comma path below
            // never sets.
            if (s.ToLower() == "all")
            {
                oModel.AllChecked = true;
                oModel.AutocadChecked = true;
                oModel.ProChecked = true;
                oModel.SolidWorksChecked = true;
                return;
            }
            bool bOk = true;
            // Each comma-separated token is trimmed, so "0, 2" selects AutoCad and SolidWorks, and
            // repeats such as "1,1" only set the same flag twice.
            foreach (string p in s.Split(','))
            {
                string t = p.Trim();
                if (t == "0")
                    oModel.AutocadChecked = true;
                else if (t == "1")
                    oModel.ProChecked = true;
                else if (t == "2")
                    oModel.SolidWorksChecked = true;
                else
                {
                    // A single unknown token, such as the 3 in "0,3", stops the scan and the
                    // prompt is shown again.
                    bOk = false;
                    break;
                }
            }
            if (bOk)
                return;
            Console.WriteLine("输入无效，请输入 0、1、2 或 all。");
        }
    }

    /// <summary>
    /// 描述已选的 CAD 软件(用于确认)
    /// </summary>
    private static string DescribeCax(RegisterModel oModel)
    {
        string s = "";
        if (oModel.AutocadChecked) s += "AutoCad ";
        if (oModel.ProChecked) s += "Pro/E ";
        if (oModel.SolidWorksChecked) s += "SolidWorks ";
        // Returns "-" when nothing is selected so the confirmation line is never blank; otherwise
        // each name is followed by a space.
        return s == "" ? "-" : s;
    }

    /// <summary>
    /// 生成申请字符串(同 KeyRegFrm.f_pmGetApplication)
    /// </summary>
    private static string GetCax(RegisterModel oModel)
    {
        // Codes are added in the fixed order 0, 1, 2 whatever order the user typed them, so input
        // "2,0" still yields "0" and then "2".
        string s = "";
        if (oModel.AutocadChecked)
            Pubfunc.f_appItemToList("0", ref s, ",");
        if (oModel.ProChecked)
            Pubfunc.f_appItemToList("1", ref s, ",");
        if (oModel.SolidWorksChecked)
            Pubfunc.f_appItemToList("2", ref s, ",");
        return s;
    }

    /// <summary>
    /// 生成默认"申请文件"文件名(username_2026_组合X_版本号.txt)
    /// </summary>
    private static string MakeFileName(RegisterModel oModel)
    {
        string sName = $"{oModel.UserName}_2026_{ResourceControl.LoadResString(3126, "套餐")}{oModel.Feature}_{Global.g_sVersion}.txt";
        //去掉文件名非法字符
        foreach (char ch in Path.GetInvalidFileNameChars())
            sName = sName.Replace(ch, '_');
        return sName;
    }

    /// <summary>
    /// 命令行导入许可文件:BD26C4 导入 + 重启两个服务
    /// </summary>
    private static bool ImportLicense(string sFile)
    {
        Global.InitGlobal();

        // Checked before any wrapper work, so a mistyped path fails at once with exit code 1.
        if (!File.Exists(sFile))
        {
            Console.WriteLine("文件不存在：" + sFile);
            return false;
        }

        try
        {
            Console.WriteLine(ResourceControl.LoadResString(38824, "正在注册......"));
            cESDBWrapperReg oDBWrap = new cESDBWrapperReg();
            if (!oDBWrap.BD26C4(sFile))
            {
                Console.WriteLine(oDBWrap.errDescription);
                return false;
            }

            Console.WriteLine(ResourceControl.LoadResString(38825, "正在启动服务......"));
            // Services are restarted only after BD26C4 returns true, and in this order. An
            // exception from either restart is caught below and reported as failure even though
            // the import already went through.
            Service.Restart("ES_Server");
            Service.Restart("ES_ShareDoc_Server");
            Console.WriteLine(ResourceControl.LoadResString(38821, "已成功导入许可文件。"));
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
            return false;
        }
    }

    /// <summary>
    /// 提示输入并读取一行,去除首尾空格。
    /// 必填项：读不到输入(如输入重定向结束)时提示后退出，为空时循环提示;
    /// 非必填项：读不到输入或为空时，返回空串
    /// </summary>
    /// <param name="bRequired">是否必填项</param>
    private static string ReadInput(string sPrompt, bool bRequired)
    {
        while (true)
        {
            Console.Write(sPrompt);
            string sInput = Console.ReadLine();
            if (sInput == null) //标准输入已结束(输入重定向到末尾)
            {
                if (bRequired) //必填项未输入则退出
                {
                    Console.WriteLine("标准输入已结束，必填项未输入，退出。");
                    // Because the process ends here, callers never receive an empty value for a
                    // required item.
                    Environment.Exit(1);
                }
                return ""; //非必填项返回空(走默认值)
            }
            // Trimming first means a line of only spaces counts as empty: optional prompts take
            // their default and required ones ask again.
            sInput = sInput.Trim();
            if (!bRequired || sInput != "") //非必填，或必填且已输入
                return sInput;
            Console.WriteLine("此项为必填项，请重新输入。");
        }
    }

    /// <summary>
    /// y/n 提示,回车取默认值,无法识别则重提
    /// </summary>
    private static bool AskYesNo(string sPrompt, bool bDefault)
    {
        while (true)
        {
            // ReadInput never returns null, so ToLower can be called directly; the match below is
            // therefore case-insensitive, and "YES" gives true.
            string s = ReadInput(sPrompt, bRequired: false)
                .ToLower();
            if (s == "")
                return bDefault;
            if (s == "y" || s == "yes")
                return true;
            if (s == "n" || s == "no")
                return false;
            Console.WriteLine("请输入 y 或 n。");
        }
    }
}
