using System.Net;
using System.Net.Http;
using System.Text;
using BelbeZa.Haushaltsplan.Licensing;
using BelbeZa.Haushaltsplan.Stubs;
using Xunit;

namespace BelbeZa.Haushaltsplan.Tests
{
    /// <summary>Answers every request with the given status and text.</summary>
    internal sealed class ReplyHandler : HttpMessageHandler
    {
        private readonly HttpStatusCode _status;
        private readonly string _text;
        public readonly List<Uri> Requests = new List<Uri>();
        public ReplyHandler(HttpStatusCode status, string text) { _status = status; _text = text; }
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests.Add(request.RequestUri);
            return Task.FromResult(new HttpResponseMessage(_status) { Content = new StringContent(_text, Encoding.UTF8, "application/json") });
        }
    }

    public class CustomerTests
    {
        private const string Installation = "0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF";

        private static CustomerData Anna() => new CustomerData
        {
            LastName = " Müller ", FirstName = "Anna", Street = "Hauptstraße 12a", PostalCode = "10115", City = "berlin", Mobile = "0151 2384 7561", Email = "Anna.Mueller@Beispiel-Mail.DE"
        };

        [Fact]
        public void ValidDataComesBackNormalised()
        {
            var result = CustomerValidator.Validate(Anna());
            Assert.True(result.IsValid, result.Message);
            Assert.Equal(("Müller", "+4915123847561", "Anna.Mueller@beispiel-mail.de"), (result.Data.LastName, result.Data.Mobile, result.Data.Email));
            Assert.Equal(new[] { "Aumühle", "Dassendorf", "Wohltorf" }, CustomerValidator.Cities("21521"));
        }

        [Fact]
        public void PlaceholdersWrongPlaceAndThrowawayMailAreErrorsByField()
        {
            var data = Anna();
            data.FirstName = "Test"; data.Mobile = "0151 1111 1111"; data.City = "München"; data.Email = "anna@mailinator.com";
            var result = CustomerValidator.Validate(data);
            Assert.Equal(new[] { "City", "Email", "FirstName", "Mobile" }, result.Errors.Keys.OrderBy(k => k));
            Assert.StartsWith("Ort und PLZ passen", result.Errors["City"]);

            data = Anna();
            data.PostalCode = "99999"; data.Street = "Hauptstraße"; data.Mobile = "030 1234 5678";
            Assert.Equal(new[] { "Mobile", "PostalCode", "Street" }, CustomerValidator.Validate(data).Errors.Keys.OrderBy(k => k));
        }

        [Fact]
        public void PrepareReusesThePendingRequestUntilCountOrDataChange()
        {
            var record = new CustomerRecord();
            var request = ActivationRequests.Prepare(record, Installation, Anna(), 3);
            Assert.Equal((2, "Anna Müller", 3), (request.Version, request.Customer, request.RequestedProfiles));
            Assert.Same(request, ActivationRequests.Prepare(record, Installation, Anna(), 3));

            record.LastReceipt = "RMC-0123456789ABCDEF"; record.LastAcceptedUtc = "2026-01-01T00:00:00Z";
            var more = ActivationRequests.Prepare(record, Installation, Anna(), 4);
            Assert.NotEqual(request.RequestId, more.RequestId);
            Assert.Equal((more, (string)null, (string)null), (record.PendingRequest, record.LastReceipt, record.LastAcceptedUtc));
            var moved = Anna();
            moved.Street = "Nebenstraße 3";
            Assert.NotEqual(more.RequestId, ActivationRequests.Prepare(record, Installation, moved, 4).RequestId);

            var invalid = Anna();
            invalid.Email = "";
            Assert.Throws<InvalidOperationException>(() => ActivationRequests.Prepare(record, Installation, invalid, 4));
            Assert.Throws<InvalidOperationException>(() => ActivationRequests.Prepare(record, Installation, Anna(), 0));
        }

        [Fact]
        public async Task ActivationServiceIsReadyButRefusesTheRequest()
        {
            using var client = new ActivationApiClient("https://aktivierung.example/api.php", new ActivationServiceStandIn());
            var health = await client.CheckAsync(CancellationToken.None);
            Assert.Equal((true, "plausibility"), (health.Ready, health.AddressVerification));

            var request = ActivationRequests.Prepare(new CustomerRecord(), Installation, Anna(), 2);
            var refused = await Assert.ThrowsAsync<ActivationApiException>(() => client.SendAsync(request, CancellationToken.None));
            Assert.Equal(("NOT_ISSUED", "Dieser Dienst stellt keine Freischaltungen aus."), (refused.Code, refused.Message));
        }

        [Fact]
        public async Task ClientRefusesPlainHttpAndForeignReplies()
        {
            Assert.Throws<InvalidOperationException>(() => new ActivationApiClient("http://aktivierung.example/api.php", new ActivationServiceStandIn()));
            Assert.Throws<InvalidOperationException>(() => new ActivationApiClient("https://aktivierung.example/api.php?x=1", new ActivationServiceStandIn()));
            using var client = new ActivationApiClient("https://aktivierung.example/api.php", new ReplyHandler(HttpStatusCode.OK, "{\"Ready\":true}"));
            Assert.Equal("WRONG_SERVICE", (await Assert.ThrowsAsync<ActivationApiException>(() => client.CheckAsync(CancellationToken.None))).Code);
            using var broken = new ActivationApiClient("https://aktivierung.example/api.php", new ReplyHandler(HttpStatusCode.OK, "<html>"));
            Assert.Equal("INVALID_RESPONSE", (await Assert.ThrowsAsync<ActivationApiException>(() => broken.CheckAsync(CancellationToken.None))).Code);
        }

        [Fact]
        public void StoreKeepsTheRecordEncryptedAndRefusesOversizedFiles()
        {
            var store = new CustomerStore();
            var record = new CustomerRecord { Details = CustomerValidator.Validate(Anna()).Data, RequestedProfiles = 5, LastReceipt = "RMC-0123456789ABCDEF" };
            record.PendingRequest = ActivationRequests.Prepare(record, Installation, record.Details, 5);
            store.Save(record);
            Assert.Equal(LicenseProtocol.Json(record), LicenseProtocol.Json(store.Load()));
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelbeZa", "Haushaltsplan", "Kundendaten", "PersoenlicheDaten.dpapi");
            Assert.DoesNotContain("Müller", File.ReadAllText(path));

            File.WriteAllBytes(path, new byte[128 * 1024 + 1]);
            Assert.Throws<InvalidDataException>(() => store.Load());
            File.Delete(path);
            Assert.Equal(2, store.Load().RequestedProfiles);
        }
    }
}
