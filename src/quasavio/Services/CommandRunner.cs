/*
 * Runs a command line through cmd.exe /c on a thread-pool task and decodes stdout and stderr with
 * the console OEM code page. Each line is passed to an optional callback, tagged Info for stdout
 * or Error for stderr. Both streams are also collected under one lock and copied into a
 * CommandResult once the process and its output readers have finished. A positive timeout kills
 * the whole process tree and marks the result TimedOut with exit code -1. A launch failure also
 * gives -1, with the exception message in Error.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;

namespace MELVIMEX.SysEdition
{
    /// <summary>日志级别：决定日志区的颜色与导出时的标签。</summary>
    public enum LogLevel
    {
        /// <summary>
        /// The runner itself assigns Info to stdout lines and Error to stderr lines; Command and
        /// Warn are raised only by callers, such as the DISM query.
        /// </summary>
        Info,
        Command,
        Success,
        Warn,
        Error
    }

    /// <summary>
    /// ExitCode is -1 both for a timeout and for a start failure. Output and Error hold every
    /// received line, each ending in a newline.
    /// </summary>
    public sealed class CommandResult
    {
        public int ExitCode;
        public bool TimedOut;
        public string Output = string.Empty;
        public string Error = string.Empty;
    }

    public static class CommandRunner
    {
        /// <summary>
        /// 系统控制台使用的编码。
        /// Windows 系统的 dism / cmd 在中文系统上以 GBK(系统 OEM 代码页)输出文字,
        /// 若用系统默认编码读取,就会得到一串乱码。这里读取"OEM 代码页"作为固定值。
        /// </summary>
        public static readonly Encoding ConsoleEncoding = ResolveEncoding();

        private static Encoding ResolveEncoding()
        {
            try
            {
                return Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
            }
            catch
            {
                // Reached when the OEM code page cannot be resolved to an Encoding; output is then
                // decoded with the default encoding.
                return Encoding.Default;
            }
        }

        /// <summary>异步执行 cmd /c，实时回调每一行输出。</summary>
        public static Task<CommandResult> RunAsync(string command, int timeoutMs, Action<string, LogLevel> onLine)
        {
            // onLine is invoked from the process output events rather than from the caller's
            // thread, so a UI handler has to marshal back to the UI thread itself.
            return Task.Run(() => Run(command, timeoutMs, onLine));
        }

        public static Task<CommandResult> RunAsync(string command, Action<string, LogLevel> onLine)
        {
            // A timeout of 0 skips the timed wait and blocks until the command exits.
            return RunAsync(command, 0, onLine);
        }

        private static CommandResult Run(string command, int timeoutMs, Action<string, LogLevel> onLine)
        {
            CommandResult result = new CommandResult();
            StringBuilder output = new StringBuilder();
            StringBuilder error = new StringBuilder();
            // Stdout and stderr events can arrive at the same time, so both builders are only
            // touched under this lock.
            object gate = new object();

            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = "cmd.exe";
                // The command is appended verbatim, so paths containing spaces must already be
                // quoted by the caller.
                psi.Arguments = "/c " + command;
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.StandardOutputEncoding = ConsoleEncoding;
                psi.StandardErrorEncoding = ConsoleEncoding;
                psi.WindowStyle = ProcessWindowStyle.Hidden;

                using (Process process = new Process { StartInfo = psi })
                {
                    process.OutputDataReceived += (sender, e) =>
                    {
                        // A null Data marks the end of the stream and is not recorded.
                        if (e.Data == null) return;
                        lock (gate) { output.AppendLine(e.Data); }
                        if (onLine != null) onLine(e.Data, LogLevel.Info);
                    };
                    process.ErrorDataReceived += (sender, e) =>
                    {
                        if (e.Data == null) return;
                        lock (gate) { error.AppendLine(e.Data); }
                        if (onLine != null) onLine(e.Data, LogLevel.Error);
                    };

                    process.Start();
                    process.BeginOutputReadLine();
                    // Async reading can only begin after Start. The handlers are attached before
                    // Start, so no line is missed.
                    process.BeginErrorReadLine();

                    if (timeoutMs > 0 && !process.WaitForExit(timeoutMs))
                    {
                        result.TimedOut = true;
                        // 只结束 cmd.exe 时，它启动的 dism / sfc 等仍占着输出管道，下面的 WaitForExit() 会一直等下去：连子进程一起结束
                        try { Process.Start(new ProcessStartInfo("taskkill.exe", "/F /T /PID " + process.Id) { CreateNoWindow = true, UseShellExecute = false }).WaitForExit(); }
                        catch { }
                        // Fallback in case taskkill could not run. Errors, such as the process
                        // having already exited, are ignored.
                        try { process.Kill(); }
                        catch { }
                    }
                    // The parameterless wait also waits for the redirected streams to reach end of
                    // file, so the builders are complete before they are read below.
                    process.WaitForExit();

                    // A killed process has no meaningful exit code, so a timeout reports -1.
                    result.ExitCode = result.TimedOut ? -1 : process.ExitCode;
                }
            }
            catch (Exception ex)
            {
                result.ExitCode = -1;
                lock (gate) { error.AppendLine(ex.Message); }
                if (onLine != null) onLine("命令启动失败：" + ex.Message, LogLevel.Error);
            }

            lock (gate)
            {
                result.Output = output.ToString();
                result.Error = error.ToString();
            }
            return result;
        }
    }
}
