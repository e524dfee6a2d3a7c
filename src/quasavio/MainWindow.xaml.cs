/*
 * Drives a WPF window that detects the running Windows edition, offers target editions and
 * converts the system by running changepk with a product key. Without a key it opens the settings
 * activation page instead, and without changepk it falls back to Windows Anytime Upgrade.
 * Detection captures a SystemSnapshot and then, only for an administrator, asks DismService for
 * target editions. The _dismParsed flag and the _dismTargets set feed RuleValidator.Check whenever
 * BuildOptions rebuilds the target list. The _busy flag, set through SetBusy, gates every
 * long-running handler and window closing, so only one command runs at a time. All output goes
 * through Log, which moves to the UI thread and writes both a coloured paragraph and a plain-text
 * copy used for copy and export.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Win32;

namespace MELVIMEX.SysEdition
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Free-space threshold: 10 × 1024 × 1024 × 1024 = 10,737,418,240 bytes. It is used by both
        /// the precheck chip and the warning shown before conversion.
        /// </summary>
        private const long TenGigabytes = 10L * 1024 * 1024 * 1024;

        /// <summary>
        /// Null until a detection succeeds. BuildOptions, RenderTargetSummary, UpdateTargetDetail
        /// and UpdateConvertEnabled treat null as "not detected", but RenderPrecheck dereferences
        /// it without a check.
        /// </summary>
        private SystemSnapshot _snap;
        /// <summary>
        /// Items currently bound to cbTarget. RenderTargetSummary reads Enabled from here, so
        /// BuildOptions must replace this list before calling it.
        /// </summary>
        private List<EditionOption> _options = new List<EditionOption>();
        /// <summary>
        /// Target edition names from the last DISM query, compared case-insensitively. After each
        /// query the field is replaced with a new set instead of being changed in place.
        /// </summary>
        private HashSet<string> _dismTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Re-entrancy guard. Every long-running handler returns early while it is set, and
        /// Window_Closing refuses to close. Change it only through SetBusy so the controls follow
        /// it.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// True only when the last DISM command both succeeded and produced a parsed list. It is
        /// passed to RuleValidator.Check and picks the summary prefix that marks a built-in-rule
        /// list.
        /// </summary>
        private bool _dismParsed;
        /// <summary>
        /// Plain-text mirror of every logged line, with time and level. Unlike the rich-text log it
        /// is never trimmed, so copy-all and export hold everything since the last clear.
        /// </summary>
        private readonly StringBuilder _plainLog = new StringBuilder();

        /// <summary>
        /// Shared, read-only brushes, so every Run and chip reuses the same instances instead of
        /// creating new ones.
        /// </summary>
        private static readonly Brush BrushNormal = new SolidColorBrush(Color.FromRgb(55, 71, 79));
        private static readonly Brush BrushCommand = new SolidColorBrush(Color.FromRgb(30, 99, 199));
        private static readonly Brush BrushSuccess = new SolidColorBrush(Color.FromRgb(23, 138, 75));
        private static readonly Brush BrushWarn = new SolidColorBrush(Color.FromRgb(178, 106, 0));
        private static readonly Brush BrushError = new SolidColorBrush(Color.FromRgb(217, 48, 37));
        private static readonly Brush BrushGray = new SolidColorBrush(Color.FromRgb(126, 143, 166));
        private static readonly Brush BrushSub = new SolidColorBrush(Color.FromRgb(90, 107, 128));
        private static readonly Brush BrushGreen = new SolidColorBrush(Color.FromRgb(23, 164, 91));
        private static readonly Brush BrushRed = new SolidColorBrush(Color.FromRgb(214, 69, 69));
        private static readonly Brush BrushPrimary = new SolidColorBrush(Color.FromRgb(47, 111, 237));

        public MainWindow()
        {
            InitializeComponent();
            // The window title and the version label both come from UiHelper.VersionText, so they
            // always match.
            Title = "quasavio v" + UiHelper.VersionText;
            txtVersion.Text = "v" + UiHelper.VersionText;
            // Grey placeholder colour until RenderSnapshot sets green or red based on the admin
            // state.
            txtAdmin.Foreground = BrushSub;

            // Detection waits for Loaded, so the async work starts after the window's controls are
            // live instead of inside the constructor.
            Loaded += MainWindow_Loaded;
            // These startup lines are written synchronously, because the constructor runs on the
            // UI thread where Log needs no dispatch.
            Log(LogLevel.Info, "quasavio v" + UiHelper.VersionText + " 已启动。");
            Log(LogLevel.Info, "本工具仅调用微软原生 DISM / changepk，不提供任何激活、KMS 或破解功能。");
            Log(LogLevel.Info, "请先点击【检测当前系统】，再选择同一主版本内的目标版本。");
        }

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Saves the caption so the finally block can restore it even if detection throws. If
            // Content is not a string, the cast gives null and null is restored.
            string oldContent = btnDetect.Content as string;
            btnDetect.Content = "检测中…";
            try
            {
                // Passing false suppresses the "start detection" command line. Otherwise the
                // automatic run behaves exactly like a button click.
                await DetectAsync(false);
            }
            finally
            {
                btnDetect.Content = oldContent;
            }
        }

        // ---------------------------------------------------------- detection

        private async void btnDetect_Click(object sender, RoutedEventArgs e)
        {
            // Checked here as well as in DetectAsync, so the caption does not flip to "detecting"
            // while another operation holds the busy flag.
            if (_busy)
            {
                return;
            }
            string oldContent = btnDetect.Content as string;
            btnDetect.Content = "检测中…";
            try
            {
                await DetectAsync(true);
            }
            finally
            {
                btnDetect.Content = oldContent;
            }
        }

        /// <summary>
        /// Captures a snapshot, renders it, queries DISM only when running as administrator, then
        /// always rebuilds the target list in finally. The UI therefore reflects the latest state
        /// even after an exception.
        /// </summary>
        private async Task DetectAsync(bool userInitiated)
        {
            if (_busy)
            {
                return;
            }
            // Sets busy before any work, which disables the buttons and the target box until the
            // finally block clears it.
            SetBusy(true, "正在读取系统信息…");
            txtDetectState.Text = "检测中…";
            txtDetectState.Foreground = BrushGray;

            try
            {
                if (userInitiated)
                {
                    Log(LogLevel.Command, "开始检测当前系统信息…");
                }
                // Capture runs synchronously on the UI thread. If it throws on the first run,
                // _snap stays null and BuildOptions lists every edition as "detect first".
                _snap = SystemInfoService.Capture();
                RenderSnapshot();

                if (!_snap.IsAdmin)
                {
                    // Clears results from any earlier admin detection so stale DISM targets cannot
                    // enable options in a non-admin session.
                    _dismParsed = false;
                    _dismTargets.Clear();
                    Log(LogLevel.Warn, "当前为普通权限，已跳过 DISM 目标检测；版本转换需要管理员权限。");
                    txtDetectState.Text = "受限模式";
                }
                else
                {
                    var result = await DismService.GetTargetEditionsAsync(LogLine);
                    // Both conditions must hold. A command that succeeds but whose output cannot
                    // be parsed still counts as not parsed, and the log says built-in rules are
                    // used.
                    _dismParsed = result.CommandOk && result.Parsed;
                    // The set is rebuilt from result.Editions whether or not the query was parsed.
                    _dismTargets = new HashSet<string>(result.Editions, StringComparer.OrdinalIgnoreCase);
                    if (_dismParsed)
                    {
                        Log(LogLevel.Success, "DISM 检测完成，本机可升级目标：" + (_dismTargets.Count == 0 ? "无" : string.Join("、", _dismTargets)));
                    }
                    else
                    {
                        Log(LogLevel.Warn, "DISM 未返回可解析的目标列表（退出代码 " + result.ExitCode + "），已改用内置升级规则判断。");
                    }
                    txtDetectState.Text = "检测时间 " + DateTime.Now.ToString("HH:mm:ss");
                }
                // The second precheck render after DISM runs. RenderSnapshot already drew the
                // chips with the old _dismParsed, so this call refreshes the DISM chip state.
                RenderPrecheck();
                txtDetectState.Foreground = BrushGray;
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, "系统检测异常：" + ex.Message);
                txtDetectState.Text = "检测失败";
                txtDetectState.Foreground = BrushRed;
            }
            finally
            {
                // Runs even after an exception, so the combo box, the summary and the convert
                // button always match the current snapshot.
                BuildOptions();
                SetBusy(false);
                // The status bar reads "detection complete" even after a failure. The failure
                // shows only in txtDetectState and the log.
                SetStatus("检测完成 · 请选择目标版本");
            }
        }

        /// <summary>
        /// Copies snapshot fields into the system info labels, colours the admin state and finishes
        /// by drawing the precheck chips. A null snapshot leaves the labels unchanged.
        /// </summary>
        private void RenderSnapshot()
        {
            if (_snap == null)
            {
                return;
            }
            txtOsFamily.Text = _snap.FamilyText;
            txtOsFamily.ToolTip = _snap.ProductName;
            txtOsVersion.Text = _snap.CurrentEditionDisplay;
            txtOsVersion.ToolTip = "产品名称：" + _snap.ProductName + "\nEditionID：" + _snap.EditionId + "\n内部版本：" + _snap.BuildText;
            txtBits.Text = _snap.Is64BitOS ? "64 位" : "32 位";
            txtBits.ToolTip = "程序进程：" + (_snap.Is64BitProcess ? "64 位" : "32 位");

            txtAdmin.Text = _snap.IsAdmin ? "是（管理员）" : "否（受限）";
            txtAdmin.Foreground = _snap.IsAdmin ? BrushGreen : BrushRed;
            txtModeTag.Text = _snap.IsAdmin ? "管理员模式" : "受限模式";
            txtModeTag.Foreground = _snap.IsAdmin ? BrushPrimary : BrushWarn;

            RenderPrecheck();
        }

        private void RenderPrecheck()
        {
            // Rebuilds the precheck line from scratch with chips separated by spaced Runs. It
            // expects _snap to be non-null.
            var inlines = txtPrecheck.Inlines;
            inlines.Clear();
            inlines.Add(new Run("前置检查  ") { Foreground = BrushGray, FontWeight = FontWeights.Bold });
            AddChip("管理员", _snap.IsAdmin, _snap.IsAdmin ? "正常" : "受限");
            inlines.Add(new Run("     ") { Foreground = BrushGray });
            // A reading of 0 shows as insufficient here. For example, 8 GB is 8,589,934,592 bytes,
            // which is below 10,737,418,240, so the chip shows "低于 10GB".
            bool spaceOk = _snap.CFreeBytes >= TenGigabytes;
            AddChip("C 盘剩余 " + _snap.CFreeText, spaceOk, spaceOk ? "充足" : "低于 10GB");
            inlines.Add(new Run("     ") { Foreground = BrushGray });
            // Three states: DISM missing, present but not yet parsed ("待检测"), or present and
            // parsed ("可用").
            AddChip("DISM", _snap.DismExists, _snap.DismExists ? (_dismParsed ? "可用" : "待检测") : "未找到");
            inlines.Add(new Run("     ") { Foreground = BrushGray });
            if (_snap.Family == WindowsFamily.Win7)
            {
                // The upgrade-component chip is added only for the Win7 family. Either Anytime
                // Upgrade or changepk is enough to mark it OK.
                bool wauOk = _snap.AnytimeUpgradeExists || _snap.ChangePkExists;
                AddChip("升级组件", wauOk, _snap.AnytimeUpgradeExists ? "Anytime Upgrade" : (wauOk ? "changepk" : "未找到"));
                inlines.Add(new Run("     ") { Foreground = BrushGray });
            }
            inlines.Add(new Run("● 系统文件：建议转换前运行 sfc /scannow") { Foreground = BrushWarn });
        }

        /// <summary>
        /// Adds one chip as three Runs: a coloured dot, a grey label and a state text that shares
        /// the dot's colour.
        /// </summary>
        private void AddChip(string label, bool ok, string state)
        {
            txtPrecheck.Inlines.Add(new Run("● ") { Foreground = ok ? BrushGreen : BrushRed });
            txtPrecheck.Inlines.Add(new Run(label + " ") { Foreground = BrushSub });
            txtPrecheck.Inlines.Add(new Run(state) { Foreground = ok ? BrushGreen : BrushRed });
        }

        // ------------------------------------------------------- target options

        private void BuildOptions()
        {
            // Remembers the selected edition id, because resetting ItemsSource below drops the
            // selection.
            string previousId = null;
            if (cbTarget.SelectedItem is EditionOption prev)
            {
                previousId = prev.Edition.Id;
            }

            var list = new List<EditionOption>();
            // Four cases in priority order: no snapshot, not admin, free-switch mode, then normal
            // rule checking. The first two disable every edition regardless of the rules.
            if (_snap == null)
            {
                foreach (var e in EditionCatalog.All)
                {
                    list.Add(new EditionOption(e, false, "请先检测当前系统"));
                }
            }
            else if (!_snap.IsAdmin)
            {
                foreach (var e in EditionCatalog.All)
                {
                    list.Add(new EditionOption(e, false, "需要管理员权限：请以管理员身份重新启动本程序"));
                }
            }
            else if (chkForce.IsChecked == true)
            {
                // Free-switch mode: every edition enabled; rule messages shown as warnings.
                foreach (var e in EditionCatalog.All)
                {
                    // The rule check still runs in free-switch mode, but only to build the warning
                    // text. Every option stays enabled, with an empty reason when the rules pass.
                    var ruleCheck = RuleValidator.Check(_snap, e, _dismParsed, _dismTargets);
                    list.Add(new EditionOption(e, true, ruleCheck.Ok ? "" : ("自由切换：" + ruleCheck.Reason)));
                }
            }
            else
            {
                foreach (var e in EditionCatalog.All)
                {
                    var ruleCheck = RuleValidator.Check(_snap, e, _dismParsed, _dismTargets);
                    // In normal mode the option is enabled exactly when RuleValidator.Check
                    // passes, and its reason explains a rejection.
                    list.Add(new EditionOption(e, ruleCheck.Ok, ruleCheck.Reason));
                }
            }

            _options = list;
            // Clearing the source first drops the old items and selection before the new list is
            // bound.
            cbTarget.ItemsSource = null;
            cbTarget.ItemsSource = list;

            if (!string.IsNullOrEmpty(previousId))
            {
                // The old selection comes back only if the same id is still present and enabled.
                // For example, a previously chosen edition that is now disabled leaves the box
                // with no selection.
                var prevInList = list.FirstOrDefault(x => x.Edition.Id == previousId && x.Enabled);
                if (prevInList != null)
                {
                    cbTarget.SelectedItem = prevInList;
                }
            }
            // Refreshes the detail, the summary and the convert button from the rebuilt list. The
            // summary depends on _options having been assigned above.
            UpdateTargetDetail(cbTarget.SelectedItem as EditionOption);
            RenderTargetSummary();
            UpdateConvertEnabled();
        }

        /// <summary>
        /// Writes the one-line summary of selectable targets. The checks run in order: no snapshot,
        /// free-switch mode, not admin, no enabled options, then the list of names.
        /// </summary>
        private void RenderTargetSummary()
        {
            if (_snap == null)
            {
                txtTargets.Text = "可升级目标：等待检测";
                txtTargets.Foreground = BrushSub;
                return;
            }

            if (chkForce.IsChecked == true)
            {
                // In free-switch mode the summary counts the whole catalog instead of the enabled
                // options, since every option is enabled.
                txtTargets.Text = "自由切换已开启：全部 " + EditionCatalog.All.Count + " 个版本可选（跨代 / 降级存在失败风险）";
                txtTargets.Foreground = BrushWarn;
                return;
            }

            // In the non-admin branch below this list is always empty, so that branch shows the
            // admin message before the "none" case.
            var normal = _options.Where(x => x.Enabled).ToList();
            if (!_snap.IsAdmin)
            {
                txtTargets.Text = "可升级目标：需要管理员权限才能通过 DISM 读取（当前为受限模式）";
                txtTargets.Foreground = BrushWarn;
            }
            else if (normal.Count == 0)
            {
                txtTargets.Text = "可选目标：无（当前系列无可切换的其他版本）";
                txtTargets.Foreground = BrushWarn;
            }
            else
            {
                // The prefix tells whether the names came from a parsed DISM list or from built-in
                // rules only.
                txtTargets.Text = (_dismParsed ? "可选目标：" : "可选目标（内置规则）：") + string.Join("、", normal.Select(x => x.Edition.Name));
                txtTargets.Foreground = BrushGreen;
            }
        }

        /// <summary>
        /// Disabled items can still be picked in the drop-down. Picking one clears the selection,
        /// which raises this event again with null and updates the detail and button on that second
        /// pass.
        /// </summary>
        private void cbTarget_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var option = cbTarget.SelectedItem as EditionOption;
            if (option != null && !option.Enabled)
            {
                cbTarget.SelectedItem = null;
                return;
            }
            UpdateTargetDetail(option);
            UpdateConvertEnabled();
        }

        /// <summary>
        /// Renders the current-to-target line with a coloured verdict, then the edition
        /// description, then the rule reason that applies.
        /// </summary>
        private void UpdateTargetDetail(EditionOption option)
        {
            var inlines = txtTargetDesc.Inlines;
            inlines.Clear();
            if (option == null)
            {
                inlines.Add(new Run(chkForce.IsChecked == true
                    ? "请选择目标版本。自由切换已开启：全部版本可选（含跨代、降级），执行前会弹出高风险确认，请务必先备份数据。"
                    : "请选择目标版本。同一 Windows 主版本内可自由切换（含家庭版、同级、低版本）；跨大版本被屏蔽。")
                {
                    Foreground = BrushSub
                });
                return;
            }
            string current = _snap != null ? _snap.CurrentEditionDisplay : "未检测";
            // "Forced" means free-switch mode is on and the normal rules would reject this
            // edition. Only then is the red risk badge shown instead of allowed or not allowed.
            bool forced = chkForce.IsChecked == true && _snap != null
                && !RuleValidator.Check(_snap, option.Edition, _dismParsed, _dismTargets).Ok;

            inlines.Add(new Run("当前：" + current + "    →    目标：" + option.Edition.Display + "    ") { Foreground = BrushNormal, FontWeight = FontWeights.Bold });
            if (forced)
            {
                inlines.Add(new Run("自由切换（有风险）") { Foreground = BrushRed, FontWeight = FontWeights.Bold });
            }
            else
            {
                inlines.Add(new Run(option.Enabled ? "允许转换" : "不可转换") { Foreground = option.Enabled ? BrushGreen : BrushRed, FontWeight = FontWeights.Bold });
            }
            inlines.Add(new Run("\n" + option.Edition.Description) { Foreground = BrushSub });
            if (forced)
            {
                // Repeats the same check with the same inputs to get the reason text that the
                // free-switch setting overrode.
                var rc = RuleValidator.Check(_snap, option.Edition, _dismParsed, _dismTargets);
                inlines.Add(new Run("\n自由切换已忽略限制：" + rc.Reason) { Foreground = BrushRed });
            }
            else if (!option.Enabled)
            {
                inlines.Add(new Run("\n" + option.Reason) { Foreground = BrushRed });
            }
        }

        private void chkForce_Changed(object sender, RoutedEventArgs e)
        {
            // Ignores changes raised before the window has loaded, for example from an initial
            // IsChecked value applied while the XAML is being built.
            if (!IsLoaded)
            {
                return;
            }
            // Rebuilds the options first, so in free-switch mode every edition becomes selectable
            // before the warning is logged.
            BuildOptions();
            if (chkForce.IsChecked == true)
            {
                Log(LogLevel.Warn, "已开启自由切换：跨代 / 降级 / 非 DISM 列表版本全部解锁，执行前需确认风险。");
            }
            else
            {
                Log(LogLevel.Info, "已关闭自由切换，恢复全部安全限制。");
            }
        }

        private void UpdateConvertEnabled()
        {
            var option = cbTarget.SelectedItem as EditionOption;
            // Conversion needs all of these: no running command, an enabled selection, a snapshot
            // and admin rights as recorded in that snapshot.
            btnConvert.IsEnabled = !_busy && option != null && option.Enabled && _snap != null && _snap.IsAdmin;
        }

        // ---------------------------------------------------------------- convert

        private async void btnConvert_Click(object sender, RoutedEventArgs e)
        {
            if (_busy)
            {
                return;
            }
            var option = cbTarget.SelectedItem as EditionOption;
            if (option == null || !option.Enabled)
            {
                Information("请先选择一个可转换的目标版本。");
                return;
            }
            if (_snap == null)
            {
                Information("请先点击【检测当前系统】。");
                return;
            }
            // Checks the live process token instead of the snapshot. If the user agrees and the
            // elevated restart starts, this window closes; in every case the handler returns here.
            if (!RuleValidator.IsAdmin())
            {
                if (Prompt("需要管理员权限", "版本转换需要管理员权限。\n\n是否以管理员身份重新启动本程序？", "以管理员身份重新启动", "取消") && RuleValidator.RestartAsAdmin())
                {
                    Close();
                }
                return;
            }
            // An empty key is allowed and leads ExecuteSwitchAsync to open the settings activation
            // page. A non-empty key must pass the format check before anything runs.
            string key = RuleValidator.NormalizeKey(txtKey.Text);
            if (key.Length > 0 && !RuleValidator.IsValidKey(key))
            {
                Prompt("密钥格式不正确", "产品密钥应为 25 位字符（5 组、每组 5 位），例如 XXXXX-XXXXX-XXXXX-XXXXX-XXXXX。\n\n如果暂时没有密钥，可以清空输入框后再执行，工具会打开微软官方升级界面，由你手动输入。", "我知道了", null);
                return;
            }

            string fromDisplay = _snap.CurrentEditionDisplay;
            var ruleCheck = RuleValidator.Check(_snap, option.Edition, _dismParsed, _dismTargets);
            // Recomputes whether the rules are overridden at click time, so the choice of dialog
            // matches the current checkbox and DISM state.
            bool forced = chkForce.IsChecked == true && !ruleCheck.Ok;

            bool confirmed;
            if (forced)
            {
                // A danger-style confirmation listing the overridden reason. Only a confirmed
                // choice is logged as a free-switch override.
                confirmed = Prompt("自由切换 · 高风险确认",
                    "当前系统：\n    " + fromDisplay + "\n强制转换为：\n    " + option.Edition.Display + "\n\n" +
                    "已忽略的限制：\n    " + ruleCheck.Reason + "\n\n" +
                    "· 跨大版本 / 降级转换在微软原生机制下大概率失败\n" +
                    "· 即使命令执行完成，也可能导致激活失效、系统组件异常甚至无法启动\n" +
                    "· 工具仍只调用微软原生 changepk / DISM，不会绕过激活机制\n" +
                    "· 请确认重要数据已备份，并具备重装系统等恢复手段\n\n是否仍要继续？",
                    "我已知晓风险，继续转换", "取消", PromptKind.Danger);
                if (confirmed)
                {
                    Log(LogLevel.Warn, "自由切换：已忽略限制 → " + ruleCheck.Reason);
                }
            }
            else
            {
                // The normal confirmation also states whether a restore point will be created,
                // based on chkRestore.
                confirmed = Prompt("确认版本转换",
                    "即将把当前系统从：\n    " + fromDisplay + "\n转换为：\n    " + option.Edition.Display + "\n\n" +
                    "· 仅调用微软原生 changepk / DISM 命令\n· 微软原生不支持降级，转换后无法一键回退\n· 建议提前备份重要文件\n" +
                    (chkRestore.IsChecked == true ? "· 本次将先创建系统还原点\n" : "· 本次未勾选创建还原点\n") + "\n是否继续？",
                    "继续转换", "取消");
            }
            if (!confirmed)
            {
                return;
            }

            // Busy is set only after confirmation, so cancelling the dialog leaves the UI
            // untouched.
            SetBusy(true, "正在执行版本转换…");
            string oldContent = btnConvert.Content as string;
            btnConvert.Content = "正在转换…";
            // Stays false unless the switch reports success. Declining a prompt inside try returns
            // early, but finally still restores the button and clears busy.
            bool succeeded = false;
            try
            {
                // A reading of exactly 0 skips this prompt, unlike the precheck chip, which shows
                // 0 as insufficient.
                if (_snap.CFreeBytes > 0 && _snap.CFreeBytes < TenGigabytes)
                {
                    if (!Prompt("磁盘空间不足", "C 盘剩余空间 " + _snap.CFreeText + "，低于建议的 10 GB。\n\n版本升级过程中可能因空间不足失败，是否仍要继续？", "仍要继续", "取消", PromptKind.Danger))
                    {
                        return;
                    }
                }
                if (chkRestore.IsChecked == true)
                {
                    // The restore point must come before the switch. A failed attempt still lets
                    // the user continue after a danger prompt.
                    bool restoreOk = await CreateRestorePointAsync();
                    if (!restoreOk)
                    {
                        if (!Prompt("还原点创建失败", "未能创建系统还原点（常见原因：系统保护未开启，或 24 小时内已创建过还原点）。\n\n是否仍要继续版本转换？", "仍要继续", "取消", PromptKind.Danger))
                        {
                            return;
                        }
                    }
                }

                succeeded = await ExecuteSwitchAsync(option.Edition, key);
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, "执行异常：" + ex.Message);
            }
            finally
            {
                btnConvert.Content = oldContent;
                SetBusy(false);
                SetStatus("就绪");
            }

            // The restart prompt comes after finally, so the UI is no longer busy while the dialog
            // is open.
            if (succeeded)
            {
                if (Prompt("转换命令已完成", "版本转换命令已执行完成，需要重启电脑后生效。\n\n重启后可在“设置 → 系统 → 关于”中查看系统版本，并使用你合法持有的密钥完成激活。\n\n是否立即重启？", "立即重启", "稍后手动重启", PromptKind.Info))
                {
                    DoRestart();
                }
            }
        }

        /// <summary>
        /// Chooses one of three paths: Anytime Upgrade when changepk is missing, the settings
        /// activation page when no key was entered, or changepk with the key. Only a changepk exit
        /// code of 0 returns true.
        /// </summary>
        private async Task<bool> ExecuteSwitchAsync(EditionInfo target, string key)
        {
            string changepk = _snap.ChangePkPath;
            string changepkAlt = _snap.AnytimeUpgradePath;
            // File.Exists returns false for a null or empty path, so a snapshot without either
            // path reaches the error branch.
            if (!File.Exists(changepk))
            {
                if (File.Exists(changepkAlt))
                {
                    Log(LogLevel.Warn, "当前系统未找到 changepk.exe（Win7 使用 Windows Anytime Upgrade）。");
                    Log(LogLevel.Info, "目标版本：" + target.Display + "，请在随后打开的官方界面中输入合法升级密钥。");
                    Log(LogLevel.Command, "执行：start \"\" \"" + changepkAlt + "\"");
                    // The upgrade continues in an external window, so this returns false and the
                    // caller offers no restart.
                    await CommandRunner.RunAsync("start \"\" \"" + changepkAlt + "\"", 30000, LogLine);
                    Log(LogLevel.Success, "已打开 Windows Anytime Upgrade，请按其提示完成升级。");
                    return false;
                }
                Log(LogLevel.Error, "未找到 changepk.exe / WindowsAnytimeUpgrade.exe，无法执行版本转换。");
                Log(LogLevel.Info, "请确认系统为完整的 Windows 安装，并可尝试在“设置 → 激活”中使用官方升级入口。");
                return false;
            }

            // With no key the tool only opens the activation page for manual entry, and returns
            // false so no restart prompt follows.
            if (key.Length == 0)
            {
                Log(LogLevel.Command, "执行：start ms-settings:activation（Windows 设置 → 激活）");
                await CommandRunner.RunAsync("start ms-settings:activation", 15000, LogLine);
                Log(LogLevel.Info, "已打开「设置 → 激活」页面，请点击“更改产品密钥”，输入目标版本（" + target.Display + "）的合法产品密钥。");
                Log(LogLevel.Info, "提示：升级过程中请勿断电或强制关机，完成后重启系统生效。");
                return false;
            }

            // Only the masked key is logged. The real command line below still carries the full
            // key.
            Log(LogLevel.Command, "执行：changepk.exe /ProductKey " + MaskKey(key));
            // The timeout is 30 × 60 × 1000 = 1,800,000 ms, and the quoted path allows spaces in
            // the changepk location.
            var result = await CommandRunner.RunAsync("\"" + changepk + "\" /ProductKey " + key, 30 * 60 * 1000, LogLine);

            if (result.TimedOut)
            {
                Log(LogLevel.Error, "changepk 执行超时（30 分钟），已终止。请重启后检查系统版本。");
                return false;
            }
            if (result.ExitCode == 0)
            {
                Log(LogLevel.Success, "changepk 执行成功（退出代码 0）。");
                Log(LogLevel.Info, "请重启电脑使版本变更生效；系统激活需使用你合法持有的密钥自行完成。");
                return true;
            }

            // The exit code is also shown as eight hex digits. For example, an ExitCode of -1 is
            // printed as 0xFFFFFFFF.
            Log(LogLevel.Error, "changepk 执行失败，退出代码 " + result.ExitCode + "（0x" + result.ExitCode.ToString("X8") + "）。");
            LogHints(result);
            return false;
        }

        private async Task<bool> CreateRestorePointAsync()
        {
            Log(LogLevel.Command, "正在创建系统还原点（可能需要 1-3 分钟，请耐心等待）…");
            // Enable-ComputerRestore runs before Checkpoint-Computer. With -ErrorAction and
            // -WarningAction set to Stop, any error or warning aborts the script before it prints
            // the marker.
            string psCommand = "powershell -NoProfile -ExecutionPolicy Bypass -Command \"Enable-ComputerRestore -Drive $env:SystemDrive\\; Checkpoint-Computer -Description 'MELVIMEX SysEdition Tool' -RestorePointType MODIFY_SETTINGS -ErrorAction Stop -WarningAction Stop; Write-Output RESTORE_POINT_OK\"";
            // The timeout is 600000 ms, which is ten minutes.
            var result = await CommandRunner.RunAsync(psCommand, 600000, LogLine);
            // Success is judged by the marker in stdout, not by the exit code. Null output counts
            // as failure.
            bool ok = (result.Output ?? string.Empty).IndexOf("RESTORE_POINT_OK", StringComparison.OrdinalIgnoreCase) >= 0;
            if (ok)
            {
                Log(LogLevel.Success, "系统还原点创建成功。");
            }
            else
            {
                Log(LogLevel.Warn, "系统还原点创建失败（系统保护可能未开启，或 24 小时内已创建过还原点）。");
            }
            // Returns whether the marker was found, and the caller decides whether to continue. A
            // true result means only that the marker was printed.
            return ok;
        }

        private void LogHints(CommandResult result)
        {
            // Stdout and stderr are joined and upper-cased, so a lowercase "0x80070005" in the
            // output still matches the upper-case patterns below.
            string text = ((result.Output ?? string.Empty) + " " + (result.Error ?? string.Empty)).ToUpperInvariant();
            Log(LogLevel.Info, "排错建议：");
            // The code groups are checked independently, so one output can produce several hints.
            // The two general hints at the end are always logged.
            if (text.Contains("0X80070490") || text.Contains("0X803F7001") || text.Contains("0XC004F069") || text.Contains("0X8007232B"))
            {
                Log(LogLevel.Warn, "· 产品密钥可能无效、输入有误，或与目标版本不匹配，请核对密钥类型。");
            }
            if (text.Contains("0X80070005"))
            {
                Log(LogLevel.Warn, "· 权限不足：请确认以管理员身份运行，并暂时关闭第三方安全软件拦截。");
            }
            if (text.Contains("0X800F0906") || text.Contains("0X80073712") || text.Contains("0X800F081F"))
            {
                Log(LogLevel.Warn, "· 系统组件存储可能损坏：可先运行 sfc /scannow，再尝试 DISM /Online /Cleanup-Image /RestoreHealth。");
            }
            Log(LogLevel.Info, "· 详细日志：C:\\Windows\\Logs\\DISM\\dism.log，以及事件查看器 → Windows 日志 → 系统。");
            Log(LogLevel.Info, "· 若密钥无误仍失败，可清空密钥后重新执行，改用微软官方图形界面完成升级。");
        }

        /// <summary>
        /// Keeps only the first five characters. For example, "ABCDE-FGHIJ-…" becomes
        /// "ABCDE-*****-*****-*****-*****". A null key or one of five characters or fewer becomes
        /// "*****".
        /// </summary>
        private static string MaskKey(string key)
        {
            if (string.IsNullOrEmpty(key) || key.Length <= 5)
            {
                return "*****";
            }
            return key.Substring(0, 5) + "-*****-*****-*****-*****";
        }

        // -------------------------------------------------------- other actions

        private async void btnViewTargets_Click(object sender, RoutedEventArgs e)
        {
            if (_busy)
            {
                return;
            }
            if (!RuleValidator.IsAdmin())
            {
                if (Prompt("需要管理员权限", "查询本机可升级版本需要管理员权限。\n\n是否以管理员身份重新启动？", "以管理员身份重新启动", "取消") && RuleValidator.RestartAsAdmin())
                {
                    Close();
                }
                return;
            }
            string old = btnViewTargets.Content as string;
            btnViewTargets.Content = "查询中…";
            SetBusy(true, "正在调用 DISM 查询可升级版本…");
            try
            {
                // The DISM query on demand, sharing the same state as DetectAsync.
                var result = await DismService.GetTargetEditionsAsync(LogLine);
                // Both fields change even on failure. The options are rebuilt only on success, so
                // after a failed query the list still reflects the earlier result until another
                // rebuild.
                _dismParsed = result.CommandOk && result.Parsed;
                _dismTargets = new HashSet<string>(result.Editions, StringComparer.OrdinalIgnoreCase);
                if (_dismParsed)
                {
                    Log(LogLevel.Success, "本机可升级目标：" + (_dismTargets.Count == 0 ? "无" : string.Join("、", _dismTargets)));
                    RenderPrecheck();
                    BuildOptions();
                }
                else
                {
                    Log(LogLevel.Warn, "DISM 未返回可解析的目标列表，退出代码 " + result.ExitCode + "。请确认系统组件完整并稍后重试。");
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, "DISM 查询异常：" + ex.Message);
            }
            finally
            {
                btnViewTargets.Content = old;
                SetBusy(false);
                SetStatus("就绪");
            }
        }

        private async void btnLicense_Click(object sender, RoutedEventArgs e)
        {
            if (_busy)
            {
                return;
            }
            string old = btnLicense.Content as string;
            btnLicense.Content = "读取中…";
            SetBusy(true, "正在读取系统授权信息…");
            try
            {
                Log(LogLevel.Command, "执行：cscript //nologo %windir%\\system32\\slmgr.vbs /dli");
                // The slmgr output is streamed into the log through LogLine. The two-minute limit
                // is 120000 ms.
                await CommandRunner.RunAsync("cscript //nologo %windir%\\system32\\slmgr.vbs /dli", 120000, LogLine);
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, "读取授权信息失败：" + ex.Message);
            }
            finally
            {
                btnLicense.Content = old;
                SetBusy(false);
                SetStatus("就绪");
            }
        }

        private void btnRestart_Click(object sender, RoutedEventArgs e)
        {
            if (_busy)
            {
                return;
            }
            // The dialog promises a five-second delay, which matches the /t 5 argument in
            // DoRestart.
            if (Prompt("重启电脑", "确定要立即重启电脑吗？\n\n系统将在 5 秒后重启，请先保存好正在编辑的文件。", "立即重启", "取消"))
            {
                DoRestart();
            }
        }

        private void DoRestart()
        {
            Log(LogLevel.Command, "执行：shutdown /r /t 5（系统将在 5 秒后重启）");
            SetStatus("系统将在 5 秒后重启…");
            // Not awaited, so DoRestart returns at once and callers continue without waiting for
            // shutdown.
            CommandRunner.RunAsync("shutdown /r /t 5 /c \"quasavio：系统将在 5 秒后重启\"", LogLine);
        }

        private void MenuExit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void MenuBackup_Click(object sender, RoutedEventArgs e)
        {
            StartTool("SystemPropertiesProtection.exe", "系统保护");
        }

        private void MenuEventViewer_Click(object sender, RoutedEventArgs e)
        {
            StartTool("eventvwr.exe", "事件查看器");
        }

        private void MenuActivate_Click(object sender, RoutedEventArgs e)
        {
            StartTool("\"%windir%\\System32\\slui.exe\"", "系统激活页面");
        }

        private void MenuLicense_Click(object sender, RoutedEventArgs e)
        {
            // Reuses the button handler, so the busy guard and the caption swap also apply to the
            // menu entry.
            btnLicense_Click(sender, e);
        }

        private async void MenuSfc_Click(object sender, RoutedEventArgs e)
        {
            if (_busy)
            {
                return;
            }
            if (!RuleValidator.IsAdmin())
            {
                if (Prompt("需要管理员权限", "运行 sfc /scannow 需要管理员权限。\n\n是否以管理员身份重新启动？", "以管理员身份重新启动", "取消") && RuleValidator.RestartAsAdmin())
                {
                    Close();
                }
                return;
            }
            // Asks for confirmation only after the admin check, so a non-admin user gets the
            // elevation prompt first.
            if (!Prompt("系统文件检查", "将执行 sfc /scannow 扫描并修复系统文件，可能需要 10-30 分钟，期间请勿关闭程序或断电。\n\n是否开始？", "开始扫描", "取消"))
            {
                return;
            }
            SetBusy(true, "正在执行 sfc /scannow（耗时较长）…");
            try
            {
                Log(LogLevel.Command, "执行：sfc /scannow");
                // The timeout is 2 × 60 × 60 × 1000 = 7,200,000 ms. A non-zero exit is logged as a
                // warning, not an error.
                var result = await CommandRunner.RunAsync("sfc /scannow", 2 * 60 * 60 * 1000, LogLine);
                if (result.TimedOut)
                {
                    Log(LogLevel.Warn, "sfc 执行超时，已终止。");
                }
                else
                {
                    Log(result.ExitCode == 0 ? LogLevel.Success : LogLevel.Warn, "sfc 扫描结束，退出代码 " + result.ExitCode + "。");
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, "sfc 执行异常：" + ex.Message);
            }
            finally
            {
                SetBusy(false);
                SetStatus("就绪");
            }
        }

        private void MenuExportLog_Click(object sender, RoutedEventArgs e)
        {
            ExportLog();
        }

        private void MenuAbout_Click(object sender, RoutedEventArgs e)
        {
            // The About dialog is modal with this window as owner. TopAbout_Click below opens the
            // same dialog.
            new AboutWindow { Owner = this }.ShowDialog();
        }

        private void MenuDonate_Click(object sender, RoutedEventArgs e)
        {
            new DonateWindow { Owner = this }.ShowDialog();
        }

        private void MenuBlog_Click(object sender, RoutedEventArgs e)
        {
            UiHelper.OpenUrl(UiHelper.BlogUrl);
        }

        private void MenuDouyin_Click(object sender, RoutedEventArgs e)
        {
            UiHelper.OpenUrl(UiHelper.DouyinUrl);
        }

        private void TopAbout_Click(object sender, RoutedEventArgs e)
        {
            new AboutWindow { Owner = this }.ShowDialog();
        }

        private void TopDonate_Click(object sender, RoutedEventArgs e)
        {
            new DonateWindow { Owner = this }.ShowDialog();
        }

        private void TopDouyin_Click(object sender, RoutedEventArgs e)
        {
            UiHelper.OpenUrl(UiHelper.DouyinUrl);
        }

        private void TopBlog_Click(object sender, RoutedEventArgs e)
        {
            UiHelper.OpenUrl(UiHelper.BlogUrl);
        }

        /// <summary>
        /// With cmd's start command, the first quoted argument is the window title, so the empty ""
        /// keeps a quoted program path, such as the slui one, being taken as the title. The command
        /// is not awaited.
        /// </summary>
        private void StartTool(string command, string friendlyName)
        {
            Log(LogLevel.Command, "执行：start \"\" " + command);
            CommandRunner.RunAsync("start \"\" " + command, LogLine);
            Log(LogLevel.Info, "已尝试打开" + friendlyName + "。");
        }

        /// <summary>
        /// Adapts the line-and-level callback that CommandRunner and DismService call to Log's
        /// level-first order.
        /// </summary>
        private void LogLine(string line, LogLevel level)
        {
            Log(level, line);
        }

        // -------------------------------------------------------------- log area

        private void Log(LogLevel level, string message)
        {
            // Null or empty messages are dropped from both the rich and the plain log.
            if (string.IsNullOrEmpty(message))
            {
                return;
            }
            // Calls from other threads, such as process-output callbacks, are queued to the UI
            // thread and return at once. Lines queued this way keep their order.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => Log(level, message)));
                return;
            }
            string time = DateTime.Now.ToString("HH:mm:ss");
            // The plain log carries a level word, while the rich log shows only the time and a
            // message coloured by level.
            _plainLog.AppendLine("[" + time + "] [" + LevelText(level) + "] " + message);

            var paragraph = new Paragraph { Margin = new Thickness(0, 0, 0, 1) };
            paragraph.Inlines.Add(new Run(time + "  ") { Foreground = BrushGray });
            paragraph.Inlines.Add(new Run(message) { Foreground = LevelBrush(level), FontWeight = FontWeights.Bold });
            rtbLog.Document.Blocks.Add(paragraph);
            // Keeps the rich log at about 3000 paragraphs by removing the oldest one per new line
            // once it is over the limit. The plain log is never trimmed.
            if (rtbLog.Document.Blocks.Count > 3000)
            {
                var first = rtbLog.Document.Blocks.FirstBlock;
                if (first != null)
                {
                    rtbLog.Document.Blocks.Remove(first);
                }
            }
            rtbLog.ScrollToEnd();
        }

        /// <summary>
        /// Maps a level to the word written in the plain log. Info and any unlisted value fall to
        /// the default.
        /// </summary>
        private static string LevelText(LogLevel level)
        {
            switch (level)
            {
                case LogLevel.Command: return "命令";
                case LogLevel.Success: return "成功";
                case LogLevel.Warn: return "警告";
                case LogLevel.Error: return "错误";
                default: return "信息";
            }
        }

        /// <summary>
        /// Maps a level to the brush for its message Run. Unlisted values use the normal colour.
        /// </summary>
        private static Brush LevelBrush(LogLevel level)
        {
            switch (level)
            {
                case LogLevel.Command: return BrushCommand;
                case LogLevel.Success: return BrushSuccess;
                case LogLevel.Warn: return BrushWarn;
                case LogLevel.Error: return BrushError;
                default: return BrushNormal;
            }
        }

        private void LogCopy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string selected = rtbLog.Selection.Text;
                // Copies the selection when there is one, otherwise the full plain log with its
                // header. A whitespace-only selection counts as none.
                string text = string.IsNullOrWhiteSpace(selected) ? GetPlainLog() : selected;
                if (!string.IsNullOrEmpty(text))
                {
                    // Clipboard access can throw, for example when another process holds the
                    // clipboard. The catch logs that instead of crashing.
                    Clipboard.SetText(text);
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warn, "复制日志失败：" + ex.Message);
            }
        }

        private void LogClear_Click(object sender, RoutedEventArgs e)
        {
            // Clears both the rich and the plain log, so a later copy or export starts empty.
            rtbLog.Document.Blocks.Clear();
            _plainLog.Clear();
            SetStatus("日志已清空");
        }

        private void btnExportLog_Click(object sender, RoutedEventArgs e)
        {
            ExportLog();
        }

        private void ExportLog()
        {
            var dialog = new SaveFileDialog
            {
                Title = "导出日志",
                Filter = "文本文件 (*.txt)|*.txt|所有文件 (*.*)|*.*",
                DefaultExt = ".txt",
                AddExtension = true,
                FileName = "系统版本转换日志_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt"
            };
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }
            try
            {
                // UTF8Encoding(true) writes a byte order mark ahead of the Chinese text. A write
                // failure shows a message box instead of being logged.
                File.WriteAllText(dialog.FileName, GetLogText(), new UTF8Encoding(true));
                Log(LogLevel.Success, "日志已导出：" + dialog.FileName);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "导出日志失败：" + ex.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private string GetPlainLog()
        {
            // An empty log is exported as a placeholder line instead of a bare header.
            if (_plainLog.Length == 0)
            {
                return "（暂无日志）";
            }
            return "quasavio v" + UiHelper.VersionText + "  日志导出时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                + "\r\n------------------------------------------------------------\r\n" + _plainLog;
        }

        private string GetLogText()
        {
            // The single text source for export, currently the same output as GetPlainLog.
            return GetPlainLog();
        }

        // ----------------------------------------------------------------- misc

        private void SetBusy(bool busy, string status = null)
        {
            _busy = busy;
            pbBusy.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            btnDetect.IsEnabled = !busy;
            btnViewTargets.IsEnabled = !busy;
            btnLicense.IsEnabled = !busy;
            btnExportLog.IsEnabled = !busy;
            btnRestart.IsEnabled = !busy;
            chkRestore.IsEnabled = !busy;
            txtKey.IsEnabled = !busy;
            cbTarget.IsEnabled = !busy;
            // Must run after _busy is assigned, because the convert button's state reads that
            // flag.
            UpdateConvertEnabled();
            if (!string.IsNullOrEmpty(status))
            {
                SetStatus(status);
            }
        }

        private void SetStatus(string text)
        {
            txtStatus.Text = text;
        }

        private void chkTopmost_Changed(object sender, RoutedEventArgs e)
        {
            // A null IsChecked is treated as unchecked.
            Topmost = (chkTopmost.IsChecked == true);
        }

        private bool Prompt(string title, string message, string primary, string secondary, PromptKind kind = PromptKind.Warning)
        {
            // Opens a modal PromptWindow owned by this window. Only a true DialogResult, the
            // primary button, counts as yes; closing the dialog otherwise returns false.
            var dialog = new PromptWindow(title, message, primary, secondary, kind) { Owner = this };
            return dialog.ShowDialog() == true;
        }

        private void Information(string message)
        {
            MessageBox.Show(this, message, "提示", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Blocks closing while a command runs, so the busy flag is never left set with the
            // window gone.
            if (_busy)
            {
                e.Cancel = true;
                MessageBox.Show(this, "命令正在执行中，请等待完成后再退出。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }
}
