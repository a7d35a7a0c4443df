/*
 * Tests the pure model helpers. Money parses and formats amounts in cents in German and plain
 * notation, and PositionSearch matches a query against a position's texts.
 */
using BelbeZa.Haushaltsplan.Models;
using Xunit;

namespace BelbeZa.Haushaltsplan.Tests
{
    public class ModelTests
    {
        /// <summary>
        /// The German form uses a comma for decimals and dots for thousands. A dot with one or two
        /// decimals reads as a plain decimal point, so 12.5 is 1250 cents. Empty input is valid and
        /// means no amount.
        /// </summary>
        [Theory]
        [InlineData("1234,56", 123456L)]
        [InlineData("1.234,56", 123456L)]
        [InlineData("12.5", 1250L)]
        [InlineData(" -7,1 ", -710L)]
        [InlineData("", null)]
        public void TryParseReadsGermanAndPlainForms(string input, long? expected)
        {
            Assert.True(Money.TryParse(input, out var cents));
            Assert.Equal(expected, cents);
        }

        /// <summary>
        /// Refused: US grouping, three digits after a comma, a dot followed by three digits, words,
        /// and amounts too large.
        /// </summary>
        [Theory]
        [InlineData("1,234.56")]
        [InlineData("12,345")]
        [InlineData("1.234")]
        [InlineData("zwölf")]
        [InlineData("10000000000")]
        public void TryParseRejectsOtherForms(string input)
        {
            Assert.False(Money.TryParse(input, out var cents));
            Assert.Null(cents);
        }

        /// <summary>
        /// Monthly divides by the interval and rounds to cents: 10000 over 3 gives 33.33, and 100
        /// over 6 gives 0.1666… and so 0.17. Null gives 0, and interval 2 is rejected. Edit writes
        /// a comma without grouping, which TryParse reads back unchanged.
        /// </summary>
        [Fact]
        public void MonthlyRoundsEachInstalmentToCents_EditRoundTrips()
        {
            Assert.Equal(15.00m, Money.Monthly(18000, 12));
            Assert.Equal(33.33m, Money.Monthly(10000, 3));
            Assert.Equal(0.17m, Money.Monthly(100, 6));
            Assert.Equal(0m, Money.Monthly(null, 1));
            Assert.Throws<ArgumentOutOfRangeException>(() => Money.Monthly(100, 2));
            Assert.Equal("-1234,50", Money.Edit(-123450));
            Assert.True(Money.TryParse(Money.Edit(-123450), out var back));
            Assert.Equal(-123450, back);
        }

        /// <summary>
        /// Matching ignores case and accepts oe for ö and a space for a hyphen. It finds Bürgergeld
        /// by a term that is not in its label, and a query of punctuation only matches nothing.
        /// </summary>
        [Theory]
        [InlineData("ein_buergerg", "Bürgergeld (SGB II)", "bürgergeld", true)]
        [InlineData("ein_buergerg", "Bürgergeld (SGB II)", "Hartz 4", true)]
        [InlineData("aus_oel", "Heizöl / Pellets", "heizoel", true)]
        [InlineData("aus_kfzst", "Kfz-Steuer", "kfz steuer", true)]
        [InlineData("aus_kfzst", "Kfz-Steuer", "Hartz 4", false)]
        [InlineData("aus_kfzst", "Kfz-Steuer", "-/-", false)]
        public void SearchFindsLabelsKeywordsAndUmlautSpellings(string key, string label, string query, bool expected)
        {
            Assert.Equal(expected, PositionSearch.Matches(key, label, "Kategorie", "", query));
        }
    }
}
