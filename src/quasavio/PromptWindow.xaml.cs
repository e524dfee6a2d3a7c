/*
 * Defines a modal confirm dialog: the constructor supplies the title, message and button captions,
 * and PromptKind picks one accent colour. Callers get true from ShowDialog only after the primary
 * button is clicked.
 */
using System.Windows;
using System.Windows.Media;

namespace MELVIMEX.SysEdition
{
    /// <summary>提示框的风格：决定标题与主按钮的强调色。</summary>
    public enum PromptKind
    {
        Info,
        Warning,
        Danger
    }

    /// <summary>
    /// 通用确认框：标题、正文、主按钮与次按钮。
    /// 点击主按钮返回 true；点击次按钮或直接关闭窗口返回其它值。次按钮文字为 null 时只显示主按钮。
    /// </summary>
    public partial class PromptWindow : Window
    {
        public PromptWindow(string title, string message, string primary, string secondary, PromptKind kind)
        {
            InitializeComponent();
            Title = title;
            txtTitle.Text = title;
            txtMessage.Text = message;
            btnPrimary.Content = primary;
            // A null caption collapses the secondary button so it takes no layout space; an empty
            // string still shows an empty button.
            if (secondary == null)
            {
                btnSecondary.Visibility = Visibility.Collapsed;
            }
            else
            {
                btnSecondary.Content = secondary;
            }

            // One brush colours both the title text and the primary button; for example, Danger
            // gives RGB 217, 48, 37 on both.
            Brush accent = new SolidColorBrush(AccentColor(kind));
            txtTitle.Foreground = accent;
            btnPrimary.Background = accent;
        }

        /// <summary>以模态方式显示：有所属窗口时居中于所属窗口，否则居中于屏幕并显示在任务栏上。</summary>
        public new bool? ShowDialog()
        {
            // Because this method is declared new, it runs only when called through a PromptWindow
            // reference; placement is set before base.ShowDialog displays the window.
            WindowStartupLocation = Owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
            ShowInTaskbar = Owner == null;
            return base.ShowDialog();
        }

        /// <summary>强调色，取自主窗口配色：信息为蓝、警告为橙、危险为红。</summary>
        private static Color AccentColor(PromptKind kind)
        {
            switch (kind)
            {
                case PromptKind.Warning: return Color.FromRgb(178, 106, 0);
                case PromptKind.Danger: return Color.FromRgb(217, 48, 37);
                default: return Color.FromRgb(47, 111, 237);
            }
        }

        private void btnPrimary_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
