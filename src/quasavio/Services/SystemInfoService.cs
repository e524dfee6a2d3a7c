/*
 * Builds a one-time SystemSnapshot of the running Windows. It holds the version numbers, EditionID
 * and product name from the CurrentVersion registry key, and the family and catalog entry derived
 * from them. It also records bitness, the admin flag, free space on C and whether dism.exe,
 * changepk.exe and WindowsAnytimeUpgrade.exe exist in the system directory. Registry failures are
 * swallowed and leave zeros or nulls, with Environment.OSVersion as the version fallback.
 * DetectFamily and FormatSize are pure helpers used by the capture.
 */
using System;
using System.Globalization;
using System.IO;
using Microsoft.Win32;

namespace MELVIMEX.SysEdition
{
    /// <summary>本机系统与状态的一次性快照。</summary>
    public sealed class SystemSnapshot
    {
        public WindowsFamily Family;
        public string FamilyText;
        public string ProductName;          // 显示名
        public string EditionId;            // 注册表 EditionID
        public string CurrentEditionDisplay;
        public EditionInfo CurrentEdition;

        public int Major;
        public int Minor;
        public int Build;
        public int Ubr;                     // 累计补丁号
        /// <summary>
        /// The patch number is appended only when known; for example, 10.0.22631 with UBR 3880
        /// gives "10.0.22631.3880".
        /// </summary>
        public string BuildText { get { string s = Major + "." + Minor + "." + Build; if (Ubr > 0) s += "." + Ubr; return s; } }

        public bool Is64BitOS;
        public bool Is64BitProcess;
        public bool IsAdmin;

        public long CFreeBytes;
        public string CFreeText;

        public string DismPath;
        public bool DismExists;
        public string ChangePkPath;
        public bool ChangePkExists;
        public string AnytimeUpgradePath;
        public bool AnytimeUpgradeExists;
    }

    public static class SystemInfoService
    {
        public static SystemSnapshot Capture()
        {
            SystemSnapshot s = new SystemSnapshot();

            int major = 0, minor = 0, build = 0;
            string productName = null, editionId = null, displayVersion = null;
            int ubr = 0;

            try
            {
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    if (rk != null)
                    {
                        // ToInt turns missing or unparsable values into 0, which the checks below
                        // treat as "not read".
                        major = ToInt(rk.GetValue("CurrentMajorVersionNumber"));
                        minor = ToInt(rk.GetValue("CurrentMinorVersionNumber"));
                        // Win7/8/8.1 没有上面两项，读 CurrentVersion（如 "6.3"）：Environment.OSVersion 在 8.1 上会被兼容层报成 6.2
                        Version cv;
                        if (major == 0 && Version.TryParse(rk.GetValue("CurrentVersion") as string, out cv)) { major = cv.Major; minor = cv.Minor; }
                        build = ToInt(rk.GetValue("CurrentBuildNumber"));
                        productName = rk.GetValue("ProductName") as string;
                        editionId = rk.GetValue("EditionID") as string;
                        displayVersion = rk.GetValue("DisplayVersion") as string;
                        // ReleaseId is used when DisplayVersion is absent or empty.
                        if (string.IsNullOrEmpty(displayVersion)) displayVersion = rk.GetValue("ReleaseId") as string;
                        ubr = ToInt(rk.GetValue("UBR"));
                    }
                }
            }
            catch { }

            // The process-reported version is used only when neither registry source gave a major
            // version.
            if (major == 0)
            {
                Version v = Environment.OSVersion.Version;
                major = v.Major; minor = v.Minor; build = v.Build;
            }

            s.Major = major; s.Minor = minor; s.Build = build; s.Ubr = ubr;
            s.Family = DetectFamily(major, minor, build);
            s.FamilyText = EditionCatalog.FamilyText(s.Family);

            // The registry name can still begin with "Windows 10" on a build detected as Win11, so
            // the prefix is rewritten; "Windows 10 Pro" becomes "Windows 11 Pro".
            if (s.Family == WindowsFamily.Win11 && !string.IsNullOrEmpty(productName) &&
                productName.StartsWith("Windows 10", StringComparison.OrdinalIgnoreCase))
                productName = "Windows 11" + productName.Substring("Windows 10".Length);

            s.ProductName = string.IsNullOrEmpty(productName) ? "未知系统版本" : productName;
            s.EditionId = editionId ?? string.Empty;
            s.CurrentEdition = EditionCatalog.Match(s.Family, s.EditionId);
            // Without a catalog match, the display falls back to the product name plus the raw
            // EditionID in full-width parentheses. The display version is then appended after two
            // spaces, for example "Win11 专业版  Pro  23H2".
            s.CurrentEditionDisplay = s.CurrentEdition != null ? s.CurrentEdition.Display
                                                              : s.ProductName + (string.IsNullOrEmpty(s.EditionId) ? "" : "（" + s.EditionId + "）");
            if (!string.IsNullOrEmpty(displayVersion)) s.CurrentEditionDisplay += "  " + displayVersion;

            s.Is64BitOS = Environment.Is64BitOperatingSystem;
            s.Is64BitProcess = Environment.Is64BitProcess;
            s.IsAdmin = RuleValidator.IsAdmin();

            try
            {
                DriveInfo di = new DriveInfo("C");
                // A drive that is not ready or throws leaves 0 bytes, which FormatSize shows as
                // unknown.
                if (di.IsReady) s.CFreeBytes = di.AvailableFreeSpace;
            }
            catch { s.CFreeBytes = 0; }
            s.CFreeText = FormatSize(s.CFreeBytes);

            string sys = Environment.SystemDirectory;
            s.DismPath = Path.Combine(sys, "dism.exe");
            s.DismExists = File.Exists(s.DismPath);
            s.ChangePkPath = Path.Combine(sys, "changepk.exe");
            s.ChangePkExists = File.Exists(s.ChangePkPath);
            s.AnytimeUpgradePath = Path.Combine(sys, "WindowsAnytimeUpgrade.exe");
            s.AnytimeUpgradeExists = File.Exists(s.AnytimeUpgradePath);

            return s;
        }

        public static WindowsFamily DetectFamily(int major, int minor, int build)
        {
            if (major == 6 && minor == 1) return WindowsFamily.Win7;   // Windows 7
            if (major == 6 && minor == 2) return WindowsFamily.Win8;   // Windows 8
            if (major == 6 && minor == 3) return WindowsFamily.Win81;  // Windows 8.1
            // Under major 10, builds from 22000 up count as Win11. Any other combination falls
            // through to Win10, including unexpected ones: 10.0.19045 gives Win10, while 6.3 gives
            // Win81 above.
            if (major == 10 && build >= 22000) return WindowsFamily.Win11;
            return WindowsFamily.Win10;
        }

        public static string FormatSize(long bytes)
        {
            if (bytes <= 0) return "未知";
            // Units are 1024-based, so 53687091200 bytes is "50.0 GB". At 1024 GB or more the
            // value switches to TB with two decimals; 2048 GB gives "2.00 TB".
            double gb = bytes / 1024.0 / 1024.0 / 1024.0;
            return gb >= 1024 ? (gb / 1024.0).ToString("0.00", CultureInfo.InvariantCulture) + " TB"
                              : gb.ToString("0.0", CultureInfo.InvariantCulture) + " GB";
        }

        private static int ToInt(object value)
        {
            if (value == null) return 0;
            int n;
            // Registry DWORDs arrive boxed as int and text values as strings. Both go through
            // invariant formatting and parsing, and anything unparsable becomes 0.
            return int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out n) ? n : 0;
        }
    }
}
