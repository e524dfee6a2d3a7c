/*
 * Loads reward.png through UiHelper, also passing the placeholder border that is shown when the
 * image is missing.
 */
using System.Windows;

namespace MELVIMEX.SysEdition
{
    /// <summary>赞助支持：显示赞赏图；找不到图片时显示占位提示。</summary>
    public partial class DonateWindow : Window
    {
        public DonateWindow()
        {
            InitializeComponent();
            UiHelper.LoadRewardImage(imgReward, bdPlaceholder, "reward.png");
        }
    }
}
