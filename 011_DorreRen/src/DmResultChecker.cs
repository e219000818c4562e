/*
 * Classifies the text output of database export, import, physical backup and physical restore
 * tools as success, warning, failure or unknown by matching phrases rather than exit codes. Check
 * first rejects empty input. Normalize then folds full-width punctuation, line breaks and repeated
 * spaces, so every pattern can be written for single-line, half-width text. Restore output goes to
 * CheckPhysical, and backup output is decided by two patterns. For export and import output, a
 * failed-object count, a success banner and warning phrases are gathered into a DmCheckResult, and
 * a fixed priority order picks the verdict.
 */
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// 达梦工具执行结果判定器。
/// 不依赖工具的退出码，而是直接从输出/日志里提取成功或失败的语言学特征。
///
/// 兼容：
///   - 中文 / 英文
///   - 单行 / 多行
///   - 全角 / 半角标点
///   - 工具输出与日志文件两种来源
/// </summary>
public static class DmResultChecker
{
    /// <summary>
    /// 是否为导出类操作成功。
    /// </summary>
    /// <param name="sResult">调用方原来返回的那条摘要字符串里的整个文本。</param>
    public static bool IsExportSuccess(string sResult)
    {
        return Check(sResult, DmOperationType.Export).IsSuccess;
    }

    /// <summary>
    /// 是否为导入类操作成功。
    /// </summary>
    public static bool IsImportSuccess(string sResult)
    {
        return Check(sResult, DmOperationType.Import).IsSuccess;
    }

    /// <summary>
    /// 是否为物理恢复（dmrman restore/recover/update db_magic）成功。
    /// 三项都成功才判成功；缺任何一项都判失败。
    /// </summary>
    public static bool IsPhysicalRestoreSuccess(string sResult)
    {
        return Check(sResult, DmOperationType.PhysicalRestore).IsSuccess;
    }

    /// <summary>
    /// 是否为物理备份（dmrman backup）成功。
    /// </summary>
    public static bool IsPhysicalBackupSuccess(string sResult)
    {
        return Check(sResult, DmOperationType.PhysicalBackup).IsSuccess;
    }

    /// <summary>
    /// 重载，允许调用方同时传入 CMD 输出（OutPutStr）和日志文件内容（LogText）。
    /// 两者合并后一起判定。
    /// </summary>
    public static DmCheckResult Check(string sResult, string sLogText, DmOperationType op)
    {
        // Merging lets a success banner in the log file and a failure count in the console output
        // be judged together. If both are null or empty, the merged text is empty and the result
        // is Unknown.
        return Check(Merge(sResult, sLogText), op);
    }

    /// <summary>
    /// 主入口：完整判定并返回状态码 + 说明。
    /// </summary>
    /// <param name="sResult">工具返回的整段输出文本（含多行）。</param>
    /// <param name="op">操作类型，用于决定特征词。</param>
    public static DmCheckResult Check(string sResult, DmOperationType op)
    {
        DmCheckResult res = new DmCheckResult();

        // Whitespace-only output is treated like empty, so a tool that printed only blank lines
        // yields Unknown rather than Failed.
        if (string.IsNullOrEmpty(sResult) || sResult.Trim().Length == 0)
        {
            res.Kind = DmResultKind.Unknown;
            res.Message = "输出内容为空，无法判断执行结果。";
            return res;
        }

        // From here on, every test runs on one line of text. Patterns such as "\s+" can therefore
        // span what were line breaks in the raw output, and "导出失败对象数：3" arrives as "导出失败对象数:3".
        string t = Normalize(sResult);

        // 物理恢复（restore/recover/update db_magic）有自己独立的判定流程：
        //   只有三行 "XXX successfully." 同时存在且无 failed 才算真正成功。
        if (op == DmOperationType.PhysicalRestore)
        {
            return CheckPhysical(t, res);
        }

        // 物理备份（dmrman backup）只看 "successfully"/"failed" 关键字。
        if (op == DmOperationType.PhysicalBackup)
        {
            // A success line alone is not enough. Any standalone word "failed" anywhere, for
            // example a later "1 file failed" after "backup successfully", turns the result into
            // Failed.
            res.HasSuccessBanner = BackupOkRegex.IsMatch(t);
            if (res.HasSuccessBanner && !RmanFailedRegex.IsMatch(t))
            {
                res.Kind = DmResultKind.Success;
                res.Message = "物理备份成功：backup successfully。";
            }
            else
            {
                res.Kind = DmResultKind.Failed;
                res.Message = "物理备份未成功，请查看 RMAN 输出的错误号。";
            }
            return res;
        }

        // 1) 先看失败对象数统计。
        Regex failedRe = (op == DmOperationType.Import) ? ImportFailedCountRegex : ExportFailedCountRegex;
        Match failedMatch = failedRe.Match(t);
        if (failedMatch.Success)
        {
            int n;
            // If the digits overflow int, TryParse fails and the count line is ignored as if
            // absent. For example, "导入失败对象数: 0" gives n = 0.
            if (int.TryParse(failedMatch.Groups[1].Value, out n))
            {
                res.FailedObjectCount = n;
                res.MatchedText = failedMatch.Value;
            }
        }

        // 2) 成功终止 banner。
        Regex banRe = (op == DmOperationType.Import) ? ImportBannerRegex : ExportBannerRegex;
        Match banMatch = banRe.Match(t);
        res.HasSuccessBanner = banMatch.Success;
        // MatchedText keeps the failed-count line when one was found, so the banner text only
        // fills it when no count line matched.
        if (banMatch.Success && res.MatchedText.Length == 0)
        {
            res.MatchedText = banMatch.Value;
        }

        // 3) 没有出现警告 是个反向成功标志。
        res.HasNoWarningPhrase = NoWarningRegex.IsMatch(t);

        // 4) 是否出现警告：必须排除 "没有出现警告" 这种否定用法。
        res.HasWarningBanner = !res.HasNoWarningPhrase && WarningRegex.IsMatch(t);

        // 决策优先级：
        //   失败终止标志  >  失败对象数 != 0  >  警告  >  明显成功  >  其它
        if (FailedBannerRegex.IsMatch(t))
        {
            // A "terminate export failed" or "failed to import" phrase wins even when merged text
            // also holds a success banner and a zero count.
            res.Kind = DmResultKind.Failed;
            res.Message = "输出含 terminate ... failed 失败标志，导出/导入未完成。";
            return res;
        }

        // Example: "导出失败对象数: 2" together with "成功终止导出" still ends here as Failed, with a message
        // naming 2 objects.
        if (res.FailedObjectCount > 0)
        {
            res.Kind = DmResultKind.Failed;
            res.Message = string.Format("存在 {0} 个失败对象，请检查日志中的 [WARNING] 与错误行。", res.FailedObjectCount);
            return res;
        }

        // "Import terminated successfully with warnings" reaches this point. The banner matches,
        // but WarningRegex also matches and no negated phrase was found, so the result is Warning,
        // not Success.
        if (res.HasWarningBanner)
        {
            // 失败对象数为 0，但显式提到了警告。
            res.Kind = DmResultKind.Warning;
            res.Message = "执行结束但出现警告，部分对象可能未处理，需核对日志。";
            return res;
        }

        // The negated-warning phrase counts as success on its own, so "没有出现警告" with a zero count
        // is Success even without a banner.
        if (res.FailedObjectCount == 0 && (res.HasSuccessBanner || res.HasNoWarningPhrase))
        {
            res.Kind = DmResultKind.Success;
            res.Message = res.HasNoWarningPhrase
                ? "执行成功：失败对象数为 0，且提示没有出现警告。"
                : "执行成功：失败对象数为 0。";
            return res;
        }

        if (res.HasSuccessBanner)
        {
            // 有成功 banner，但没有失败数统计行。
            res.Kind = DmResultKind.Success;
            res.Message = "提示成功，但未找到失败对象数统计行，建议核对 LOG 文件确认。";
            return res;
        }

        // This is the fallback when no earlier rule decided, for example when the output stops
        // before the tool prints any success phrase.
        res.Kind = DmResultKind.Unknown;
        res.Message = "未找到任何成功标志，疑似执行中断，请检查日志末尾与进程退出码。";
        return res;
    }

    // ==================== 内部实现 ====================

    // 物理恢复判定：出现 failed 即失败；三步都成功才算成功，否则列出缺少的步骤。
    private static DmCheckResult CheckPhysical(string t, DmCheckResult res)
    {
        // Only the presence of the three step lines is checked; their order in the text does not
        // matter.
        bool restoreOk = RestoreOkRegex.IsMatch(t);
        bool recoverOk = RecoverOkRegex.IsMatch(t);
        bool dbMagicOk = DbMagicOkRegex.IsMatch(t);
        res.HasSuccessBanner = restoreOk && recoverOk && dbMagicOk;

        // The failure test runs before the success test. Output holding all three success lines
        // plus any standalone "failed" is still Failed.
        if (RmanFailedRegex.IsMatch(t))
        {
            res.Kind = DmResultKind.Failed;
            res.Message = "dmrman 返回 failed，请查看 RMAN 输出中的错误号。";
            return res;
        }

        if (res.HasSuccessBanner)
        {
            res.Kind = DmResultKind.Success;
            res.Message = "物理恢复成功：restore / recover / update db_magic 三步均已成功。";
            return res;
        }

        // Example: if only "restore successfully" is present, the message lists "recover; update
        // db_magic;" once Trim removes the trailing space.
        StringBuilder missing = new StringBuilder();
        if (!restoreOk) missing.Append("restore; ");
        if (!recoverOk) missing.Append("recover; ");
        if (!dbMagicOk) missing.Append("update db_magic; ");

        res.Kind = DmResultKind.Failed;
        res.Message = "物理恢复步骤不完整，缺少：" + missing.ToString().Trim();
        return res;
    }

    // 失败对象数以 : 分隔，全角冒号 "：" 也要兼容，因此正则里用 [:：]。
    private static readonly Regex ImportFailedCountRegex = new Regex(
        @"导入失败对象数\s*[:：]\s*(\d+)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex ExportFailedCountRegex = new Regex(
        @"导出失败对象数\s*[:：]\s*(\d+)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // 成功终止 banner：中文与英文两种措辞。
    private static readonly Regex ImportBannerRegex = new Regex(
        @"成功(?:终止)?导入"
        + @"|导入成功"
        + @"|Import\s+terminated\s+successfully"
        + @"|terminate\s+import\s+success(?:fully)?"
        + @"|successfully\s+imported",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex ExportBannerRegex = new Regex(
        @"成功(?:终止)?导出"
        + @"|导出成功"
        + @"|Export\s+terminated\s+successfully"
        + @"|terminate\s+export\s+success(?:fully)?"
        + @"|successfully\s+exported",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// IgnoreCase only matters for the English alternative "without warning(s)".
    /// </summary>
    private static readonly Regex NoWarningRegex = new Regex(
        @"没有出现警告"
        + @"|未出现警告"
        + @"|没有警告"
        + @"|without\s+warnings?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex WarningRegex = new Regex(
        @"(?:但|仍然|还是)出现警告"
        + @"|出现\s*\d+\s*个警告"
        + @"|terminated\s+successfully\s+with\s+warnings?"
        + @"|\bwith\s+warnings?\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches phrases such as "terminate export failure", "terminate import abort" or "failed to
    /// import". Check tests it ahead of the count and the banner.
    /// </summary>
    private static readonly Regex FailedBannerRegex = new Regex(
        @"terminate\s+(?:export|import)\s+(?:fail(?:ed|ure)?|abort)"
        + @"|fail(?:ed)?\s+to\s+(?:export|import)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // dmrman 物理恢复判定：三步顺序 restore → recover → update db_magic，
    // 每步成功都会打印 "xxx successfully."。
    private static readonly Regex RestoreOkRegex = new Regex(
        @"restore\s+successfully",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex RecoverOkRegex = new Regex(
        @"recover\s+successfully",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// The underscore in "db_magic" must appear literally. The "\s+" gaps still match text that was
    /// split across lines, because Normalize turned the breaks into spaces.
    /// </summary>
    private static readonly Regex DbMagicOkRegex = new Regex(
        @"update\s+db_magic\s+successfully",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // dmrman 失败关键字：整段输出里只要出现孤立的 failed 字样就判失败。
    private static readonly Regex RmanFailedRegex = new Regex(
        @"\bfailed\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // dmrman 备份成功的关键字。
    private static readonly Regex BackupOkRegex = new Regex(
        @"backup\s+successfully",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // 把工具输出和日志文件内容拼接到一起时，中间用换行分隔，
    // 避免两者的首尾直接相连。
    private static string Merge(string a, string b)
    {
        // If b is empty, a is returned unchanged even when a is null; Check then reports Unknown.
        if (string.IsNullOrEmpty(b)) return a;
        if (string.IsNullOrEmpty(a)) return b;
        return a + "\n" + b;
    }

    private static string Normalize(string s)
    {
        if (string.IsNullOrEmpty(s)) return string.Empty;

        // 把全角标点转成半角，把换行符、回车、制表符统一为空格。
        // 保留汉字与英文标识以便子串搜索。
        StringBuilder sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            switch (c)
            {
                // Only these six full-width marks are folded. Others, such as the full-width
                // space, pass through unchanged.
                case '：': sb.Append(':'); break;
                case '，': sb.Append(','); break;
                case '；': sb.Append(';'); break;
                case '（': sb.Append('('); break;
                case '）': sb.Append(')'); break;
                case '。': sb.Append('.'); break;
                case '\u00A0': sb.Append(' '); break; // 不换行空格
                // The byte-order mark and the zero-width space are dropped entirely so they cannot
                // split a keyword like "导出失败对象数".
                case '\uFEFF': break;               // 零宽字符，直接丢
                case '\u200B': break;               // 零宽空格
                default:
                    // Line breaks become spaces rather than being removed, so
                    // "restore\r\nsuccessfully" keeps whitespace for "\s+" to match after the
                    // spaces are collapsed.
                    if (c == '\r' || c == '\n' || c == '\t') sb.Append(' ');
                    else sb.Append(c);
                    break;
            }
        }

        string t = sb.ToString();

        // 合并连续空格，便于正则书写。
        t = Regex.Replace(t, @"[ ]{2,}", " ");
        return t;
    }
}
