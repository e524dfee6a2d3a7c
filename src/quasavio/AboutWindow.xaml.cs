/*
 * Fills the about dialog's text from shared UiHelper values and opens either linked page through
 * UiHelper.OpenUrl when its link is clicked.
 */
using System.Windows;

namespace MELVIMEX.SysEdition
{
    /// <summary>关于：程序名称、版本、作者、业务范围与博客 / 抖音链接。</summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
            // Each label shows a fixed prefix followed by the shared UiHelper value.
            runVersion.Text = "v" + UiHelper.VersionText;
            txtAuthor.Text = "作者：" + UiHelper.AuthorName;
            txtBusiness.Text = "业务：" + UiHelper.BusinessText;
            runBlog.Text = UiHelper.BlogUrl;
            runDouyin.Text = UiHelper.DouyinUrl;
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
