/*
 * These tests check that SystemInfoService.Capture builds a snapshot whose derived fields agree
 * with the helpers that compute them. They also check how version numbers map to families, how
 * EditionCatalog.Match picks a catalog entry, and how FormatSize prints byte counts.
 */
using System.IO;
using Xunit;

namespace MELVIMEX.SysEdition.Tests
{
    /// <summary>检测当前系统：SystemInfoService 与 EditionCatalog.Match。</summary>
    public class DetectionTests
    {
        [Fact]
        public void Capture_BuildsAConsistentSnapshot()
        {
            SystemSnapshot s = SystemInfoService.Capture();

            // Each derived field is recomputed from the snapshot's own raw values, so the test
            // holds on any machine without fixed expected values.
            Assert.Equal(SystemInfoService.DetectFamily(s.Major, s.Minor, s.Build), s.Family);
            Assert.Equal(EditionCatalog.FamilyText(s.Family), s.FamilyText);
            // Assert.Same requires the very instance that Match returns.
            Assert.Same(EditionCatalog.Match(s.Family, s.EditionId), s.CurrentEdition);
            // The display falls back to ProductName when no edition matched, and Contains allows
            // extra text around it.
            Assert.Contains(s.CurrentEdition != null ? s.CurrentEdition.Display : s.ProductName, s.CurrentEditionDisplay);
            Assert.Equal(SystemInfoService.FormatSize(s.CFreeBytes), s.CFreeText);
            Assert.Equal(File.Exists(s.DismPath), s.DismExists);
        }

        /// <summary>
        /// Builds 21999 and 22000 straddle the boundary: with version 10.0, 22000 reads as Win11
        /// and anything below it as Win10.
        /// </summary>
        [Theory]
        [InlineData(6, 1, 7601, WindowsFamily.Win7)]
        [InlineData(6, 2, 9200, WindowsFamily.Win8)]
        [InlineData(6, 3, 9600, WindowsFamily.Win81)]
        [InlineData(10, 0, 21999, WindowsFamily.Win10)]
        [InlineData(10, 0, 22000, WindowsFamily.Win11)]
        public void DetectFamily_MapsVersionNumbersToFamily(int major, int minor, int build, WindowsFamily expected)
        {
            Assert.Equal(expected, SystemInfoService.DetectFamily(major, minor, build));
        }

        [Fact]
        public void Match_PrefersExactIdWithinFamilyThenFallsBackToContainedId()
        {
            // Lowercase "professional" still finds w11-pro, so the id comparison ignores case.
            Assert.Equal("w11-pro", EditionCatalog.Match(WindowsFamily.Win11, "professional").Id);
            // CoreCountrySpecific 也包含 Core：精确匹配必须先于包含匹配
            Assert.Equal("w10-homechina", EditionCatalog.Match(WindowsFamily.Win10, "CoreCountrySpecific").Id);
            // "ProfessionalN" has no exact entry, so the contained id Professional decides the
            // result.
            Assert.Equal("w10-pro", EditionCatalog.Match(WindowsFamily.Win10, "ProfessionalN").Id);
            // 多个已知 EditionID 都被包含时取最长的一个
            Assert.Equal("w11-pro-workstation", EditionCatalog.Match(WindowsFamily.Win11, "ProfessionalWorkstationN").Id);
            // Match returns null when the family has no fitting entry or when the id is empty.
            Assert.Null(EditionCatalog.Match(WindowsFamily.Win7, "Enterprise"));
            Assert.Null(EditionCatalog.Match(WindowsFamily.Win10, ""));
        }

        [Fact]
        public void FormatSize_ShowsUnknownGigabytesOrTerabytes()
        {
            // Zero bytes is shown as unknown.
            Assert.Equal("未知", SystemInfoService.FormatSize(0));
            // 9 GiB plus 512 MiB gives 9.5 with one decimal, and 1 TiB gives 1.00 with two, so the
            // units are powers of 1024.
            Assert.Equal("9.5 GB", SystemInfoService.FormatSize(9L * 1024 * 1024 * 1024 + 512L * 1024 * 1024));
            Assert.Equal("1.00 TB", SystemInfoService.FormatSize(1024L * 1024 * 1024 * 1024));
        }
    }
}
