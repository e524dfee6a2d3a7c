/*
 * Gates edition conversion: RuleValidator detects administrator rights, relaunches the executable
 * elevated through the shell, decides whether a chosen target edition may be applied to the
 * detected system, and cleans and validates product keys. Check reports its verdict as a
 * RuleResult, where Reason is empty on success and otherwise holds the message of the first rule
 * that failed. NormalizeKey is meant to run before IsValidKey, because the validator rejects
 * hyphens, spaces and lower case.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;

namespace MELVIMEX.SysEdition
{
    /// <summary>校验结果。</summary>
    public sealed class RuleResult
    {
        public bool Ok;
        public string Reason;

        public static RuleResult Pass() { return new RuleResult { Ok = true, Reason = string.Empty }; }
        public static RuleResult Fail(string reason) { return new RuleResult { Ok = false, Reason = reason }; }
    }

    /// <summary>
    /// 转换规则校验。
    /// </summary>
    public static class RuleValidator
    {
        public static bool IsAdmin()
        {
            // Any failure while reading the current Windows identity counts as not elevated, so
            // callers take the non-admin path.
            try
            {
                using (WindowsIdentity id = WindowsIdentity.GetCurrent())
                {
                    return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch { return false; }
        }

        /// <summary>以管理员身份重新启动当前程序。返回 true 表示已启动新进程。</summary>
        public static bool RestartAsAdmin()
        {
            try
            {
                System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo();
                psi.FileName = System.Reflection.Assembly.GetExecutingAssembly().Location;
                psi.UseShellExecute = true;
                // With shell execution, the runas verb raises the UAC elevation prompt; if the
                // user declines, Process.Start throws, and the catch turns that into false.
                psi.Verb = "runas";
                psi.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
                System.Diagnostics.Process.Start(psi);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// 判定选中的目标版本是否可以转换。
        /// 判定顺序：
        ///   1. 必须已检测当前系统并选择了目标版本；
        ///   2. 跨主版本一律拒绝；
        ///   3. 当前版本必须能识别；
        ///   4. 目标版本不能与当前版本相同。
        /// </summary>
        public static RuleResult Check(SystemSnapshot snapshot, EditionInfo target,
                                       bool dismParsed, ISet<string> dismTargets)
        {
            // Rules are checked in order and the first failure wins: a missing snapshot is
            // reported before a missing target, and a family mismatch before an unrecognised
            // current edition.
            if (snapshot == null) return RuleResult.Fail("请先检测当前系统");
            if (target == null) return RuleResult.Fail("未选择目标版本");
            if (target.Family != snapshot.Family)
                return RuleResult.Fail("跨主版本转换不受支持（例如不能把 Win7 转成 Win8/10/11）");
            if (snapshot.CurrentEdition == null)
                return RuleResult.Fail("无法识别当前系统版本（EditionID：" + snapshot.EditionId + "）");
            if (target.Id == snapshot.CurrentEdition.Id)
                return RuleResult.Fail("目标版本与当前版本相同");

            return RuleResult.Pass();
        }

        /// <summary>25 位产品密钥（仅 A-Z/0-9，无连字符）；空值视为有效。</summary>
        public static bool IsValidKey(string compactKey)
        {
            // An empty key means none was entered, which is allowed. A hyphenated key such as
            // AAAAA-BBBBB-CCCCC-DDDDD-EEEEE has 29 characters and fails here until it is
            // normalised.
            if (string.IsNullOrEmpty(compactKey)) return true;
            if (compactKey.Length != 25) return false;
            foreach (char c in compactKey)
                if (!((c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z'))) return false;
            return true;
        }

        /// <summary>归一化为纯字母数字大写（去除连字符与空格）。</summary>
        public static string NormalizeKey(string key)
        {
            if (string.IsNullOrEmpty(key)) return string.Empty;
            System.Text.StringBuilder sb = new System.Text.StringBuilder(25);
            foreach (char c in key.ToUpperInvariant())
                if (char.IsLetterOrDigit(c)) sb.Append(c);
            return sb.ToString();
        }
    }
}
