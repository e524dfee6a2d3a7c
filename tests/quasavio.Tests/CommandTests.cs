/*
 * These tests run the failure paths of DismService and CommandRunner on a machine without the
 * Windows tools. Each test collects every (line, level) pair passed to the logging callback. It
 * then checks the returned result and that exactly one log line was written, with a known prefix
 * and level.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Xunit;

namespace MELVIMEX.SysEdition.Tests
{
    /// <summary>找不到 Windows 工具时的出错路径（本机不是 Windows）。</summary>
    public class CommandTests
    {
        [Fact]
        public async Task GetTargetEditions_WithoutDism_FallsBackToBuiltInRules()
        {
            var log = new List<KeyValuePair<string, LogLevel>>();

            DismTargetResult result = await DismService.GetTargetEditionsAsync((line, level) => log.Add(new KeyValuePair<string, LogLevel>(line, level)));

            // This passes only when both CommandOk and Parsed are false.
            Assert.False(result.CommandOk || result.Parsed);
            Assert.Empty(result.Editions);
            // Assert.Single fails on zero or several lines, so the warning must be the only
            // output.
            Assert.StartsWith("未找到 DISM", Assert.Single(log).Key);
            Assert.Equal(LogLevel.Warn, log[0].Value);
        }

        [Fact]
        public async Task RunAsync_WhenTheCommandCannotStart_ReportsFailure()
        {
            var log = new List<KeyValuePair<string, LogLevel>>();

            CommandResult result = await CommandRunner.RunAsync("cscript //nologo %windir%\\system32\\slmgr.vbs /dli", 120000,
                (line, level) => log.Add(new KeyValuePair<string, LogLevel>(line, level)));

            // An exit code of -1 with TimedOut false separates a start failure from a timeout.
            Assert.Equal(-1, result.ExitCode);
            Assert.False(result.TimedOut);
            Assert.NotEmpty(result.Error);
            Assert.StartsWith("命令启动失败：", Assert.Single(log).Key);
            Assert.Equal(LogLevel.Error, log[0].Value);
        }
    }
}
