/*
 * Runs dism.exe /Online /Get-TargetEditions with a three-minute timeout and reduces its combined
 * stdout and stderr to the edition IDs the built-in catalog knows. Lines of the form "Target
 * Edition : X" are read first, whether English or Chinese and with an ASCII or full-width colon.
 * Only when none of them yields a known ID is the whole text searched for any catalog ID standing
 * alone. Parsed depends only on whether IDs were found, not on the exit code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace MELVIMEX.SysEdition
{
    /// <summary>DISM /Get-TargetEditions 的解析结果。</summary>
    public sealed class DismTargetResult
    {
        public bool CommandOk;              // 命令是否成功运行
        public bool Parsed;                 // 是否成功解析到可转换版本
        public List<string> Editions = new List<string>();
        public string Raw = string.Empty;   // 原始输出
        public int ExitCode;
    }

    /// <summary>
    /// 解析 dism.exe /Online /Get-TargetEditions。
    /// 它是判断"本机实际可转换目标版本"的唯一权威依据：
    /// 厂商裁切过的机器可能不允许某些转换，DISM 会如实列出。
    /// </summary>
    public static class DismService
    {
        // 匹配 "Target Edition : Professional" / "目标版本：Professional"
        private static readonly Regex TargetLine = new Regex(
            @"(?:Target\s+Edition|目标版本|目標版本)\s*[:：]\s*([A-Za-z0-9]+)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static async Task<DismTargetResult> GetTargetEditionsAsync(Action<string, LogLevel> onLine)
        {
            DismTargetResult result = new DismTargetResult();

            string dism = Path.Combine(Environment.SystemDirectory, "dism.exe");
            if (!File.Exists(dism))
            {
                if (onLine != null) onLine("未找到 DISM（" + dism + "），将改用内置升级规则判断。", LogLevel.Warn);
                // Without dism.exe the result keeps its defaults: CommandOk and Parsed are false,
                // the list is empty and ExitCode is 0.
                return result;
            }

            if (onLine != null) onLine("执行命令：" + dism + " /Online /Get-TargetEditions", LogLevel.Command);

            // 180000 ms is three minutes. On timeout the runner reports exit code -1, so CommandOk
            // becomes false.
            CommandResult r = await CommandRunner.RunAsync("\"" + dism + "\" /Online /Get-TargetEditions", 180000, onLine);
            result.CommandOk = (r.ExitCode == 0);
            result.ExitCode = r.ExitCode;
            result.Raw = (r.Output ?? string.Empty) + "\n" + (r.Error ?? string.Empty);

            List<string> found = new List<string>();
            // Names keep their output order, unknown names are dropped and repeats collapse; for
            // example, two "Target Edition : Professional" lines give one entry.
            foreach (Match m in TargetLine.Matches(result.Raw))
            {
                string name = m.Groups[1].Value;
                if (EditionCatalog.KnownEditionIds.Contains(name) && !found.Contains(name))
                    found.Add(name);
            }

            if (found.Count == 0)
            {
                // 兼容兜底：若未按"Target Edition : xxx"格式输出，按行扫描已知版本名
                foreach (string id in EditionCatalog.KnownEditionIds)
                {
                    // The lookarounds reject a letter on either side, so "Core" does not match
                    // inside "CoreSingleLanguage". The order found here follows the set's
                    // enumeration, not the output.
                    bool has = Regex.IsMatch(result.Raw, @"(?<![A-Za-z])" + Regex.Escape(id) + @"(?![A-Za-z])",
                        RegexOptions.IgnoreCase);
                    if (has && !found.Contains(id)) found.Add(id);
                }
            }

            result.Editions = found;
            result.Parsed = found.Count > 0;

            if (r.TimedOut && onLine != null) onLine("DISM 命令超时，已终止。", LogLevel.Warn);
            return result;
        }
    }
}
