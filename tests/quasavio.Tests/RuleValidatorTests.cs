/*
 * These tests cover which target editions the rules allow and how product keys are normalized and
 * validated. Helpers build a minimal snapshot from a family and an EditionID and look up catalog
 * entries by id.
 */
using System.Linq;
using Xunit;

namespace MELVIMEX.SysEdition.Tests
{
    /// <summary>目标版本规则与产品密钥校验。</summary>
    public class RuleValidatorTests
    {
        private static SystemSnapshot Snapshot(WindowsFamily family, string editionId)
        {
            // CurrentEdition is filled through EditionCatalog.Match, so an unmatched EditionID
            // leaves it null.
            return new SystemSnapshot { Family = family, EditionId = editionId, CurrentEdition = EditionCatalog.Match(family, editionId) };
        }

        private static EditionInfo Edition(string id)
        {
            // Single throws when the id is missing or duplicated, so a mistyped id fails the test
            // at once.
            return EditionCatalog.All.Single(e => e.Id == id);
        }

        [Fact]
        public void Check_EnablesOnlyOtherEditionsOfTheSameFamily()
        {
            SystemSnapshot snap = Snapshot(WindowsFamily.Win10, "CoreCountrySpecific");

            // 与主窗口 BuildOptions 相同：逐个版本过一遍规则
            var enabled = EditionCatalog.All.Where(e => RuleValidator.Check(snap, e, false, null).Ok).Select(e => e.Id);

            // From Win10 CoreCountrySpecific, which is w10-homechina, the current edition itself
            // and every other family's entries are refused. Comparing sequences also fixes the
            // catalog order.
            Assert.Equal(new[] { "w10-home", "w10-pro", "w10-pro-workstation", "w10-ent", "w10-edu" }, enabled);
        }

        [Fact]
        public void Check_RefusesInItsDocumentedOrder()
        {
            SystemSnapshot win10Pro = Snapshot(WindowsFamily.Win10, "Professional");

            // The expected refusal order is: no snapshot, no target, a different family, an
            // unknown current EditionID (named in the reason), and then the same edition.
            Assert.Equal("请先检测当前系统", RuleValidator.Check(null, Edition("w10-ent"), false, null).Reason);
            Assert.Equal("未选择目标版本", RuleValidator.Check(win10Pro, null, false, null).Reason);
            Assert.StartsWith("跨主版本转换不受支持", RuleValidator.Check(win10Pro, Edition("w11-pro"), false, null).Reason);
            Assert.Contains("EditionID：ServerStandard",
                RuleValidator.Check(Snapshot(WindowsFamily.Win10, "ServerStandard"), Edition("w10-pro"), false, null).Reason);
            Assert.Equal("目标版本与当前版本相同", RuleValidator.Check(win10Pro, Edition("w10-pro"), false, null).Reason);
        }

        [Fact]
        public void NormalizedKey_IsValidOnlyAsTwentyFiveAsciiLettersOrDigits()
        {
            string key = RuleValidator.NormalizeKey(" vk7jg-nphtm-c97jm-9mpgt-3v66t ");

            // Surrounding spaces are trimmed, hyphens are dropped and letters are uppercased.
            Assert.Equal("VK7JGNPHTMC97JM9MPGT3V66T", key);
            Assert.True(RuleValidator.IsValidKey(key));
            Assert.True(RuleValidator.IsValidKey(RuleValidator.NormalizeKey("  ")));
            // Dropping one character leaves 24, which is rejected.
            Assert.False(RuleValidator.IsValidKey(key.Substring(1)));
            // 全角数字会被 NormalizeKey 保留，但不是 0-9
            Assert.False(RuleValidator.IsValidKey(RuleValidator.NormalizeKey("１" + key.Substring(1))));
        }
    }
}
