/*
 * Holds a fixed, hand-built table of Windows editions from Win7 to Win11. Each entry has a display
 * name, the EditionID spellings it answers to and a rank within its family. The table is built
 * once into All, and every EditionID in it is gathered into a case-insensitive set that the DISM
 * parser uses to accept only known names. Match maps a family plus a raw EditionID to a table
 * entry, first by exact ID and then by the longest ID the value contains. MatchesAny tests one
 * entry against a list of IDs, such as those DISM reports. EditionOption wraps an entry with an
 * enabled flag and a reason, for use as a list item.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MELVIMEX.SysEdition
{
    /// <summary>Windows 主版本系列。</summary>
    public enum WindowsFamily
    {
        /// <summary>
        /// 8 and 8.1 are kept as separate values because each has its own catalog entries;
        /// FamilyText gives each its short label.
        /// </summary>
        Win7,
        Win8,
        Win81,
        Win10,
        Win11
    }

    /// <summary>一个 Windows 版本及其在各系统主版本下的转换能力。</summary>
    public sealed class EditionInfo
    {
        public string Id { get; private set; }            // 内部标识，例如 w10-pro
        public WindowsFamily Family { get; private set; } // 主版本
        public string Name { get; private set; }          // 定制中文名，例如 Win10 专业版
        public string EnglishName { get; private set; }   // 微软官方英文名，例如 Professional
        /// <summary>
        /// The same ID can occur in several families; Professional, for example, appears in every
        /// family. Match therefore filters by family before comparing IDs.
        /// </summary>
        public string[] EditionIds { get; private set; }  // 对应的 EditionID（可匹配多种写法）
        /// <summary>
        /// Entries can share a rank. Both home variants are 1, and in Win10 and Win11 Enterprise
        /// and Education are both 4.
        /// </summary>
        public int Rank { get; private set; }             // 同主版本内的等级，越大权限越高
        public string Description { get; private set; }

        public EditionInfo(string id, WindowsFamily family, string name, string englishName,
                           string[] editionIds, int rank, string description)
        {
            Id = id;
            Family = family;
            Name = name;
            EnglishName = englishName;
            EditionIds = editionIds;
            Rank = rank;
            Description = description;
        }

        /// <summary>
        /// Two spaces separate the Chinese and English names, for example "Win10 专业版  Pro".
        /// </summary>
        public string Display { get { return Name + "  " + EnglishName; } }

        public override string ToString() { return Display; }

        public bool MatchesEditionId(string editionId)
        {
            // The comparison ignores only case. A null or empty ID, or an entry without IDs, gives
            // false.
            if (string.IsNullOrEmpty(editionId) || EditionIds == null) return false;
            foreach (string id in EditionIds)
                if (string.Equals(id, editionId, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }

    /// <summary>目标版本下拉项：版本本身、是否可选及不可选的原因。</summary>
    public sealed class EditionOption
    {
        /// <summary>
        /// A null reason is stored as an empty string, so Reason is never null when displayed.
        /// </summary>
        public EditionOption(EditionInfo edition, bool enabled, string reason)
        {
            Edition = edition;
            Enabled = enabled;
            Reason = reason ?? string.Empty;
        }

        public EditionInfo Edition { get; private set; }
        public bool Enabled { get; private set; }
        public string Reason { get; private set; }

        /// <summary>
        /// Both Display and ToString ignore Enabled and Reason, so a control that renders the
        /// option as text shows only the edition.
        /// </summary>
        public string Display { get { return Edition.Display; } }

        public override string ToString() { return Edition.Display; }
    }

    /// <summary>
    /// 内置版本目录。
    /// 注意：即便目录里声称支持某转换，最终仍以 DISM /Get-TargetEditions 的解析结果为准，
    /// 因为厂商改过的机器未必允许所有名义转换。
    /// </summary>
    public static class EditionCatalog
    {
        /// <summary>
        /// Static initializers run in declaration order, so All must stay above KnownEditionIds,
        /// whose builder enumerates it.
        /// </summary>
        public static readonly List<EditionInfo> All = Build();

        /// <summary>所有已知 EditionID，用于解析 DISM 输出。</summary>
        public static readonly HashSet<string> KnownEditionIds = BuildKnownIds();

        private static HashSet<string> BuildKnownIds()
        {
            // OrdinalIgnoreCase lets "professional" from DISM hit "Professional". IDs shared
            // across families collapse to a single set entry.
            HashSet<string> set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (EditionInfo e in All)
                foreach (string id in e.EditionIds) set.Add(id);
            return set;
        }

        public static string FamilyText(WindowsFamily family)
        {
            switch (family)
            {
                case WindowsFamily.Win7: return "Win7";
                case WindowsFamily.Win8: return "Win8";
                case WindowsFamily.Win81: return "Win8.1";
                case WindowsFamily.Win10: return "Win10";
                // The default branch covers Win11 and any value outside the enum.
                default: return "Win11";
            }
        }

        public static List<EditionInfo> OfFamily(WindowsFamily family)
        {
            // Returns a new list in table order, so callers can change it without touching All.
            return All.Where(x => x.Family == family).ToList();
        }

        /// <summary>按 EditionID 反查当前系统版本。</summary>
        public static EditionInfo Match(WindowsFamily family, string editionId)
        {
            // First pass is an exact, case-insensitive match within the family, and the first hit
            // in table order wins.
            if (string.IsNullOrEmpty(editionId)) return null;
            foreach (EditionInfo e in All)
                if (e.Family == family && e.MatchesEditionId(editionId)) return e;
            // 兜底：EditionID 带变体后缀时做包含匹配；取包含的最长 EditionID（ProfessionalWorkstationN 是专业工作站版而非专业版）
            EditionInfo best = null;
            int bestLength = 0;
            foreach (EditionInfo e in All.Where(x => x.Family == family))
                foreach (string id in e.EditionIds)
                    if (id.Length > bestLength && editionId.IndexOf(id, StringComparison.OrdinalIgnoreCase) >= 0) { best = e; bestLength = id.Length; }
            return best;
        }

        public static bool MatchesAny(EditionInfo target, IEnumerable<string> ids)
        {
            // Returns true as soon as any listed ID matches one of the target's spellings; null
            // inputs give false instead of throwing.
            if (target == null || ids == null) return false;
            foreach (string id in ids)
                if (target.MatchesEditionId(id)) return true;
            return false;
        }

        private static List<EditionInfo> Build()
        {
            List<EditionInfo> list = new List<EditionInfo>();

            // ---------------------------------------------------------------
            // Win7
            // ---------------------------------------------------------------
            list.Add(new EditionInfo("w7-starter", WindowsFamily.Win7,
                "Win7 简易版", "Starter",
                new[] { "Starter" }, 1,
                "最精简的上网本版本，功能受限、仅提供 32 位。升级到更高版本可获得完整桌面体验。"));
            list.Add(new EditionInfo("w7-homebasic", WindowsFamily.Win7,
                "Win7 家庭普通版", "HomeBasic",
                new[] { "HomeBasic" }, 2,
                "家庭基础版，满足日常上网、影音娱乐，但不支持 Aero 特效、远程桌面主机等高级功能。"));
            list.Add(new EditionInfo("w7-homepremium", WindowsFamily.Win7,
                "Win7 家庭高级版", "HomePremium",
                new[] { "HomePremium" }, 3,
                "家庭高级版，支持 Aero 玻璃特效、媒体中心、家庭组，是家庭用户的均衡选择。"));
            list.Add(new EditionInfo("w7-pro", WindowsFamily.Win7,
                "Win7 专业版", "Professional",
                new[] { "Professional" }, 4,
                "专业版，支持加入域、远程桌面主机、XP 模式与组策略，适合办公与电脑运维。"));
            list.Add(new EditionInfo("w7-ultimate", WindowsFamily.Win7,
                "Win7 旗舰版", "Ultimate",
                new[] { "Ultimate" }, 5,
                "Win7 最高版本，包含专业版全部功能，并支持 BitLocker 驱动器加密与多语言界面。"));

            // ---------------------------------------------------------------
            // Win8.0
            // ---------------------------------------------------------------
            list.Add(new EditionInfo("w8-core", WindowsFamily.Win8,
                "Win8 核心版", "Core",
                new[] { "Core" }, 1,
                "核心版（家庭版），支持全新开始屏幕、应用商店与快速启动，适合日常家庭使用。"));
            // The English name is Pro, but the EditionID matched is Professional, as in the Pro
            // entries for 8.1, 10 and 11.
            list.Add(new EditionInfo("w8-pro", WindowsFamily.Win8,
                "Win8 专业版", "Pro",
                new[] { "Professional" }, 2,
                "专业版，增加 BitLocker、远程桌面主机、Hyper-V、域加入与组策略，适合办公环境。"));
            list.Add(new EditionInfo("w8-ent", WindowsFamily.Win8,
                "Win8 企业版", "Enterprise",
                new[] { "Enterprise" }, 3,
                "面向企业批量授权，包含 Windows To Go、AppLocker、BranchCache 等企业级功能。"));

            // ---------------------------------------------------------------
            // Win8.1
            // ---------------------------------------------------------------
            list.Add(new EditionInfo("w81-core", WindowsFamily.Win81,
                "Win8.1 核心版", "Core",
                new[] { "Core" }, 1,
                "8.1 核心版，恢复开始按钮、支持更多磁贴尺寸，适合普通家庭用户。"));
            // Three spellings map to this one entry, so under Win8.1 both CoreCountrySpecific and
            // CoreSingleLanguage resolve here rather than to plain core.
            list.Add(new EditionInfo("w81-corechina", WindowsFamily.Win81,
                "Win8.1 核心中文版", "CoreChina",
                new[] { "CoreCountrySpecific", "CoreChina", "CoreSingleLanguage" }, 1,
                "面向中国市场的 8.1 核心定制版，升级专业版可解锁域加入、BitLocker 等完整办公能力。" +
                "该版本与核心版属同级，不支持互相转换。"));
            list.Add(new EditionInfo("w81-pro", WindowsFamily.Win81,
                "Win8.1 专业版", "Pro",
                new[] { "Professional" }, 2,
                "8.1 专业版，支持 BitLocker、远程桌面主机、Hyper-V、域加入与组策略。"));
            list.Add(new EditionInfo("w81-ent", WindowsFamily.Win81,
                "Win8.1 企业版", "Enterprise",
                new[] { "Enterprise" }, 3,
                "8.1 企业版，面向企业批量授权，含 Windows To Go、AppLocker、点对点更新等能力。"));

            // ---------------------------------------------------------------
            // Win10
            // ---------------------------------------------------------------
            list.Add(new EditionInfo("w10-homechina", WindowsFamily.Win10,
                "Win10 家庭中文版", "HomeChina",
                new[] { "CoreCountrySpecific" }, 1,
                "中国区预装的家庭中文版。升级专业版可解锁组策略、远程桌面主机、BitLocker 等能力。"));
            // Unlike Win8.1, CoreSingleLanguage belongs to plain home here, while
            // CoreCountrySpecific stays with the China entry above.
            list.Add(new EditionInfo("w10-home", WindowsFamily.Win10,
                "Win10 家庭版", "Home",
                new[] { "Core", "CoreSingleLanguage" }, 1,
                "家庭版，包含 Cortana、Windows Hello、Edge 等日常功能；与家庭中文版属同级，不支持互相转换。"));
            list.Add(new EditionInfo("w10-pro", WindowsFamily.Win10,
                "Win10 专业版", "Pro",
                new[] { "Professional" }, 2,
                "专业版，支持 BitLocker、远程桌面主机、Hyper-V、域加入、组策略与 Windows 更新 for Business。"));
            // Rank 3 places the workstation edition between Pro (2) and the Enterprise/Education
            // pair (4).
            list.Add(new EditionInfo("w10-pro-workstation", WindowsFamily.Win10,
                "Win10 专业工作站版", "ProWorkstation",
                new[] { "ProfessionalWorkstation" }, 3,
                "专业工作站版，支持 ReFS 文件系统、持久内存、更多 CPU 核心与超大内存，适合高性能工作站。"));
            list.Add(new EditionInfo("w10-ent", WindowsFamily.Win10,
                "Win10 企业版", "Enterprise",
                new[] { "Enterprise" }, 4,
                "面向企业批量授权，包含 AppLocker、Credential Guard、Device Guard 等企业安全能力。"));
            list.Add(new EditionInfo("w10-edu", WindowsFamily.Win10,
                "Win10 教育版", "Education",
                new[] { "Education" }, 4,
                "面向学校与教育机构，功能接近企业版，提供教育场景所需的部署与管理能力。"));

            // ---------------------------------------------------------------
            // Win11
            // ---------------------------------------------------------------
            list.Add(new EditionInfo("w11-homechina", WindowsFamily.Win11,
                "Win11 家庭中文版", "HomeChina",
                new[] { "CoreCountrySpecific" }, 1,
                "中国区预装的 Win11 家庭中文版。升级专业版可解锁组策略、远程桌面主机、BitLocker 等能力。"));
            list.Add(new EditionInfo("w11-home", WindowsFamily.Win11,
                "Win11 家庭版", "Home",
                new[] { "Core", "CoreSingleLanguage" }, 1,
                "Win11 家庭版，包含全新的居中任务栏、窗口布局与 Microsoft Store；与家庭中文版属同级，不支持互相转换。"));
            list.Add(new EditionInfo("w11-pro", WindowsFamily.Win11,
                "Win11 专业版", "Pro",
                new[] { "Professional" }, 2,
                "Win11 专业版，支持 BitLocker、远程桌面主机、Hyper-V、域加入、组策略与 Windows 沙盒。"));
            list.Add(new EditionInfo("w11-pro-workstation", WindowsFamily.Win11,
                "Win11 专业工作站版", "ProWorkstation",
                new[] { "ProfessionalWorkstation" }, 3,
                "Win11 专业工作站版，支持 ReFS、持久内存、更多 CPU 核心与超大内存，适合高性能工作站。"));
            list.Add(new EditionInfo("w11-ent", WindowsFamily.Win11,
                "Win11 企业版", "Enterprise",
                new[] { "Enterprise" }, 4,
                "面向企业批量授权，包含 AppLocker、Credential Guard、Windows Hello for Business 等能力。"));
            list.Add(new EditionInfo("w11-edu", WindowsFamily.Win11,
                "Win11 教育版", "Education",
                new[] { "Education" }, 4,
                "面向学校与教育机构，功能接近企业版，提供教育场景所需的部署与管理能力。"));

            // The table has 24 entries: 5 for Win7, 3 for Win8, 4 for Win8.1 and 6 each for Win10
            // and Win11.
            return list;
        }
    }
}
