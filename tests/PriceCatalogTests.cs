/*
 * Tests PriceCatalog, which parses a JSON price list of household bands, computes gross yearly
 * prices from it, and loads that list from a shop base address over HTTPS only.
 */
using System.Net;
using BelbeZa.Haushaltsplan.Licensing;
using Xunit;

namespace BelbeZa.Haushaltsplan.Tests
{
    public class PriceCatalogTests
    {
        /// <summary>
        /// Two graduated bands cover households 1 to 5 at 1000 cents each and 6 to 10 at 800 cents,
        /// ending at maxHouseholds 10.
        /// </summary>
        private const string Graduated = "{\"currency\":\"EUR\",\"interval\":\"year\",\"maxHouseholds\":10,\"vatBasisPoints\":1900,\"bands\":[{\"from\":1,\"to\":5,\"unitGrossCents\":1000,\"label\":\"1-5\"},{\"from\":6,\"to\":10,\"unitGrossCents\":800}]}";

        /// <summary>
        /// Graduated pricing charges each household at its own band: 7 households cost 5 × 1000 + 2
        /// × 800 = 6600 cents, that is 66,00 € or about 9,43 € each. Above maxHouseholds there is
        /// no price. Volume pricing charges every household at the band of the total: 5 households
        /// cost 5 × 1000 = 5000 and 7 cost 7 × 800 = 5600.
        /// </summary>
        [Fact]
        public void GraduatedAndVolumePrices()
        {
            var graduated = PriceCatalog.Parse(Graduated);
            Assert.Equal((1000L, 6600L), (graduated.GrossCents(1), graduated.GrossCents(7)));
            Assert.Equal("Jahrespreis: 66,00\u00A0€ inkl. MwSt. · je Haushalt 9,43\u00A0€", graduated.Describe(7));
            Assert.Equal("Jahrespreis: 10,00\u00A0€ inkl. MwSt.", graduated.Describe(1));
            Assert.StartsWith("Mehr als 10 Haushalte", graduated.Describe(11));
            Assert.Throws<ArgumentOutOfRangeException>(() => graduated.GrossCents(11));

            var volume = PriceCatalog.Parse(Graduated.Replace("\"bands\"", "\"schemaVersion\":2,\"pricingModel\":\"volume\",\"volumeBands\""));
            Assert.Equal((5000L, 5600L), (volume.GrossCents(5), volume.GrossCents(7)));
        }

        /// <summary>
        /// Refused: a gap between bands, a currency other than EUR, a volume model still using the
        /// graduated band key, a maximum past the last band, a zero unit price, and a JSON array
        /// instead of an object.
        /// </summary>
        [Theory]
        [InlineData("\"from\":6", "\"from\":7")]
        [InlineData("\"EUR\"", "\"USD\"")]
        [InlineData("\"bands\"", "\"pricingModel\":\"volume\",\"bands\"")]
        [InlineData("\"maxHouseholds\":10", "\"maxHouseholds\":12")]
        [InlineData("\"unitGrossCents\":800", "\"unitGrossCents\":0")]
        [InlineData("{", "[")]
        public void ParseRefusesBrokenCatalogues(string part, string replacement)
        {
            Assert.Throws<InvalidDataException>(() => PriceCatalog.Parse(Graduated.Replace(part, replacement)));
        }

        /// <summary>
        /// The catalogue file is resolved under the assets path of the base address, and a leading
        /// byte-order mark is skipped. A plain http address is refused with
        /// InvalidOperationException, and an HTTP error status becomes InvalidDataException.
        /// </summary>
        [Fact]
        public async Task LoadReadsTheShopsCatalogueOverHttpsOnly()
        {
            var handler = new ReplyHandler(HttpStatusCode.OK, "\uFEFF" + Graduated);
            var catalog = await PriceCatalog.LoadAsync("https://shop.example/haushalt/", handler, CancellationToken.None);
            Assert.Equal(10, catalog.MaxHouseholds);
            Assert.Equal("https://shop.example/haushalt/assets/preiskatalog.json", Assert.Single(handler.Requests).AbsoluteUri);
            await Assert.ThrowsAsync<InvalidOperationException>(() => PriceCatalog.LoadAsync("http://shop.example/", handler, CancellationToken.None));
            await Assert.ThrowsAsync<InvalidDataException>(() => PriceCatalog.LoadAsync("https://shop.example/", new ReplyHandler(HttpStatusCode.NotFound, ""), CancellationToken.None));
        }
    }
}
