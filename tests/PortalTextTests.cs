/*
 * Checks the fixed text table: lookups by key in English, Malay or Chinese, how language codes are
 * narrowed to those three, and how the position shown for a staff member is chosen.
 */
using RenteRo.External;
using Xunit;

namespace RenteRo.Tests
{
    public class PortalTextTests
    {
        [Fact]
        public void GetReadsTheLanguageColumnAndFallsBackForMissingKeys()
        {
            Assert.Equal("Search records", PortalText.Get("catalogSearch", "en"));
            Assert.Equal("Cari dalam senarai", PortalText.Get("catalogSearch", "ms"));
            Assert.Equal("搜索记录", PortalText.Get("catalogSearch", "zh"));
            // An unknown language reads as English.
            Assert.Equal("Search records", PortalText.Get("catalogSearch", "fr"));
            // A missing key gives the fallback, or the key itself.
            Assert.Equal("", PortalText.Get("noSuchKey", "en", string.Empty));
            Assert.Equal("noSuchKey", PortalText.Get("noSuchKey", "en"));
        }

        [Fact]
        public void NormalizeLanguageKeepsOnlyTheThreeCodes()
        {
            Assert.Equal("ms", PortalText.NormalizeLanguage("ms"));
            Assert.Equal("zh", PortalText.NormalizeLanguage("zh"));
            // A regional code such as zh-CN is not trimmed to zh; anything but an exact code reads
            // as English.
            Assert.Equal("en", PortalText.NormalizeLanguage("zh-CN"));
            Assert.Equal("en", PortalText.NormalizeLanguage(null));
        }

        [Fact]
        public void PositionPrefersTheTitleAndTranslatesOnlyFixedRoles()
        {
            // A non-empty title is returned untouched, spaces included, in place of the role.
            Assert.Equal(" Head Baker ", PortalText.Position("manager", " Head Baker ", "en"));
            // A fixed role is trimmed and matched regardless of case, then translated like any
            // other key.
            Assert.Equal(PortalText.Get("Manager", "ms"), PortalText.Position(" MANAGER ", null, "ms"));
            // When the title is empty, a role that is not one of the fixed ones is returned as
            // given.
            Assert.Equal(" Baker", PortalText.Position(" Baker", "", "en"));
            Assert.Equal("", PortalText.Position(null, null, "en"));
        }
    }
}
