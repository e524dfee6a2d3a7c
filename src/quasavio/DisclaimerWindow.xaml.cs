/*
 * Shows the startup disclaimer with author and link text from UiHelper; only the agree button sets
 * a true result, while the links open pages without closing the dialog.
 */
using System.Windows;

namespace MELVIMEX.SysEdition
{
    /// <summary>
    /// 免责声明：程序启动后显示的第一个窗口。
    /// 只有点击“同意”时 ShowDialog() 才返回 true；点击“不同意”或关闭窗口，程序随即退出。
    /// </summary>
    public partial class DisclaimerWindow : Window
    {
        public DisclaimerWindow()
        {
            InitializeComponent();
            txtAuthor.Text = "作者：" + UiHelper.AuthorName;
            runBlog.Text = UiHelper.BlogUrl;
            runDouyin.Text = UiHelper.DouyinUrl;
        }

        private void btnAgree_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a modal window closes it and makes ShowDialog return true.
            DialogResult = true;
        }

        private void Blog_Click(object sender, RoutedEventArgs e)
        {
            UiHelper.OpenUrl(UiHelper.BlogUrl);
        }

        private void Douyin_Click(object sender, RoutedEventArgs e)
        {
            UiHelper.OpenUrl(UiHelper.DouyinUrl);
        }
    }
}
