/*
 * Shared WPF helpers: fixed author and contact strings, the assembly version as text, opening a
 * link through the shell, and loading an image into an Image control. Image loading first looks
 * for a loose file in a Resources folder beside the executable, then for an embedded pack resource
 * with the same base name. It shows the fallback element instead when neither produces a bitmap or
 * any step throws.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace MELVIMEX.SysEdition
{
    /// <summary>界面公用工具：作者信息（单一来源）与赞赏图加载。</summary>
    public static class UiHelper
    {
        /// <summary>博客网址（免责界面与主界面复用，修改一处即可）。</summary>
        public const string BlogUrl = "https://blog.example";

        /// <summary>抖音主页网址（免责界面与主界面复用）。</summary>
        public const string DouyinUrl = "https://www.douyin.com/user/AUTHOR_ID_PLACEHOLDER";

        public const string AuthorName = "示例作者";
        public const string BusinessText = "电脑维修、系统调试、监控安装、打印机维护";

        /// <summary>版本号（从程序集读取）。</summary>
        public static string VersionText
        {
            get
            {
                Version v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                return v == null ? "1.0.0" : v.ToString(3);
            }
        }

        public static void OpenUrl(string url)
        {
            // UseShellExecute hands the string to the shell so its default handler opens it.
            // Failures are reported in a warning box that includes the link text.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex)
            {
                MessageBox.Show("打开链接失败：" + ex.Message + "\n" + url, "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// 加载赞赏图。优先读取程序目录下 Resources 文件夹中的同名图片（可直接替换，无需重新编译）；
        /// 找不到时退回使用项目内嵌资源；两者都没有则保留 fallback 占位区。
        /// </summary>
        public static void LoadRewardImage(Image image, FrameworkElement fallback, string fileName)
        {
            try
            {
                BitmapImage bmp = null;

                string external = ResolveResourcePath(fileName);
                if (external != null)
                {
                    bmp = new BitmapImage();
                    bmp.BeginInit();
                    // OnLoad reads the whole file during EndInit so the file is not held open, and
                    // IgnoreImageCache makes a replaced file at the same path load fresh.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                    bmp.UriSource = new Uri(external, UriKind.Absolute);
                    bmp.EndInit();
                    // Freezing makes the bitmap immutable and usable from any thread.
                    bmp.Freeze();
                }
                else
                {
                    bmp = LoadEmbeddedImage(fileName);
                }

                if (bmp != null)
                {
                    image.Source = bmp;
                    image.Visibility = Visibility.Visible;
                    if (fallback != null) fallback.Visibility = Visibility.Collapsed;
                    return;
                }
            }
            catch { }

            // Reached when no bitmap was found or any step threw: the image is cleared and hidden,
            // and the placeholder is shown.
            image.Source = null;
            image.Visibility = Visibility.Collapsed;
            if (fallback != null) fallback.Visibility = Visibility.Visible;
        }

        private static BitmapImage LoadEmbeddedImage(string fileName)
        {
            // The given extension is dropped and each listed extension is tried in order, so
            // "reward.jpg" can be served by an embedded reward.png.
            string baseName = Path.GetFileNameWithoutExtension(fileName);
            string[] exts = { ".png", ".jpg", ".jpeg", ".bmp" };
            foreach (string ext in exts)
            {
                try
                {
                    Uri uri = new Uri("pack://application:,,,/Resources/" + baseName + ext, UriKind.Absolute);
                    var info = Application.GetResourceStream(uri);
                    // A missing resource, whether returned as null or thrown, just moves on to the
                    // next extension.
                    if (info == null) continue;
                    using (Stream stream = info.Stream)
                    {
                        BitmapImage bmp = new BitmapImage();
                        bmp.BeginInit();
                        // OnLoad is required because the stream is disposed when the using block
                        // ends.
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        bmp.StreamSource = stream;
                        bmp.EndInit();
                        bmp.Freeze();
                        return bmp;
                    }
                }
                catch { }
            }
            return null;
        }

        /// <summary>在程序目录的 Resources 子文件夹中寻找赞赏图（优先原文件名，再尝试其它常见扩展名）。</summary>
        private static string ResolveResourcePath(string fileName)
        {
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources");

            string path = Path.Combine(dir, fileName);
            // The exact file name wins. Otherwise the base name is tried with each extension, so
            // the original extension may be checked a second time.
            if (File.Exists(path)) return path;

            string baseName = Path.GetFileNameWithoutExtension(fileName);
            string[] exts = { ".png", ".jpg", ".jpeg", ".bmp" };
            foreach (string ext in exts)
            {
                string candidate = Path.Combine(dir, baseName + ext);
                if (File.Exists(candidate)) return candidate;
            }
            return null;
        }
    }
}
