/*
 * Runs the startup gate: a disclaimer that must be accepted, then an administrator check that
 * offers an elevated relaunch, and only then the main window. Shutdown is kept explicit while the
 * modal dialogs run, and switches to closing with the main window once that window is assigned.
 */
using System.Windows;

namespace MELVIMEX.SysEdition
{
    /// <summary>
    /// 程序入口。启动顺序：免责提示 → 管理员权限检查 → 主窗口。
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // This is registered before any dialog, so UI-thread exceptions during the disclaimer
            // or the prompt are also reported and swallowed.
            DispatcherUnhandledException += OnUnhandledException;

            // 先把生命周期切换到“手动”，避免在主窗口显示前免责弹窗一关应用就退出。
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // 1) 免责提示（同意才继续）
            DisclaimerWindow disclaimer = new DisclaimerWindow();
            bool? agreed = disclaimer.ShowDialog();
            if (agreed != true)
            {
                Shutdown();
                return;
            }

            // 2) 管理员权限检查（转换版本需要管理员权限）
            if (!RuleValidator.IsAdmin())
            {
                PromptWindow prompt = new PromptWindow(
                    "需要管理员权限",
                    "当前程序未以管理员身份运行。\n\n检测本机可升级版本、创建还原点、执行版本转换都需要管理员权限。\n\n建议点击下方按钮以管理员身份重新启动；你也可以先以普通权限进入，仅查看系统信息。",
                    "以管理员身份重新启动", "以普通权限进入", PromptKind.Warning);
                bool? restart = prompt.ShowDialog();
                // Exit only when the elevated copy has actually started; if the user declines or
                // the launch fails, startup continues with normal rights.
                if (restart == true && RuleValidator.RestartAsAdmin())
                {
                    Shutdown();
                    return;
                }
            }

            // 3) 进入主窗口；随后把生命周期切回“随主窗口关闭而退出”
            MainWindow main = new MainWindow();
            MainWindow = main;
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            main.Show();
        }

        private void OnUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            MessageBox.Show("程序发生未处理的异常：\n" + e.Exception.Message + "\n\n如问题持续出现，请把本提示和日志反馈给作者。",
                "quasavio", MessageBoxButton.OK, MessageBoxImage.Warning);
            // Marking the exception handled keeps the application running after the message
            // instead of terminating.
            e.Handled = true;
        }
    }
}
