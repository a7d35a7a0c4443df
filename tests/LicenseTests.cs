/*
 * Tests the licensing layer: trial periods kept as signed records in several stores, RSA-signed
 * licence files bound to one installation id, activation requests, UTC dates and generated
 * customer ids. Each test instance gets its own folder, a random installation id and a clock held
 * in _now. Service() builds a LicenseService over two file stores and that clock. Moving _now and
 * building a new service acts as a later program start, while asking an existing service again
 * shows what it computes from the current clock.
 */
using System.Security.Cryptography;
using System.Text;
using BelbeZa.Haushaltsplan.Licensing;
using Xunit;

namespace BelbeZa.Haushaltsplan.Tests
{
    public class LicenseTests
    {
        /// <summary>
        /// All later times are offsets from this UTC start, so day counts stay exact.
        /// </summary>
        private static readonly DateTime Start = new DateTime(2026, 1, 5, 12, 0, 0, DateTimeKind.Utc);
        private readonly string _folder = TestSetup.Folder();
        /// <summary>
        /// The hex SHA-256 of a random GUID gives a fresh 64-character uppercase id for each test,
        /// so no two tests share trial or licence state.
        /// </summary>
        private readonly string _installation = Convert.ToHexString(SHA256.HashData(Guid.NewGuid().ToByteArray()));
        /// <summary>
        /// A mutable clock read through a lambda, so services built earlier see later changes.
        /// </summary>
        private DateTime _now = Start;

        /// <summary>
        /// Each call builds a new service over the same folder and the same two trial stores, as a
        /// fresh program start would.
        /// </summary>
        private LicenseService Service() => new LicenseService(_folder, _installation,
            new ITrialStore[] { new FileTrialStore(Path.Combine(_folder, "a", "Pruefung.dat")), new FileTrialStore(Path.Combine(_folder, "b", "Pruefung.dat")) }, () => _now);

        /// <summary>
        /// Builds a licence that is valid for this installation: issued now, with a generated
        /// customer id and valid for 365 days unless told otherwise. Tests change single fields to
        /// make it invalid.
        /// </summary>
        private LicenseData Licence(int maxProfiles = 3, DateTime? validUntil = null) => new LicenseData
        {
            RequestId = Guid.NewGuid().ToString("D"), InstallationId = _installation, Customer = "Anna Müller", MaxProfiles = maxProfiles,
            IssuedUtc = LicenseProtocol.FormatUtc(_now), CustomerId = CustomerIds.Generate(null), ValidUntilUtc = LicenseProtocol.FormatUtc(validUntil ?? _now.AddDays(365))
        };

        /// <summary>
        /// Signs the UTF-8 bytes of the licence JSON with RSA using SHA-256 and PKCS#1 v1.5
        /// padding. Payload and signature are wrapped as Base64 in a SignedLicense JSON, so
        /// verification works on the exact payload bytes.
        /// </summary>
        private static string Signed(RSA key, object licence)
        {
            byte[] payload = Encoding.UTF8.GetBytes(LicenseProtocol.Json(licence));
            return LicenseProtocol.Json(new SignedLicense { Payload = Convert.ToBase64String(payload), Signature = Convert.ToBase64String(key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) });
        }

        /// <summary>
        /// Writes the text to a uniquely named .rmc-license file, so every import reads its own
        /// file.
        /// </summary>
        private string File(string text)
        {
            string path = Path.Combine(_folder, Guid.NewGuid().ToString("N") + ".rmc-license");
            System.IO.File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// A first start opens a 90-day trial with up to 50 households. Starting again after 91
        /// days finds it expired with a limit of 0. The stored start is still the first one, so a
        /// new service does not restart the trial.
        /// </summary>
        [Fact]
        public void ANewInstallationIsInTrialUntilItEnds()
        {
            var service = Service();
            Assert.Equal((LicenseMode.Trial, 50, 90), (service.Mode, service.ProfileLimit, service.DaysLeft));
            Assert.StartsWith("Testphase · noch 90 Tage (bis 05.04.2026) · bis zu 50 Haushalte", service.Status);

            _now = Start.AddDays(91);
            var later = Service();
            Assert.Equal((LicenseMode.TrialExpired, 0, true), (later.Mode, later.ProfileLimit, later.IsExpired));
            Assert.Contains("Testphase von 90 Tagen ist abgelaufen", later.ExpiredMessage);
            Assert.Equal(Start, later.Trial.StartUtc);
        }

        /// <summary>
        /// The start at day 10 is recorded as last seen. A start at day 5 lies before it, which
        /// counts as a clock rollback and ends the trial at once.
        /// </summary>
        [Fact]
        public void AClockSetBackOrAForeignStoreEndsTheTrial()
        {
            _now = Start.AddDays(10);
            Service();
            _now = Start.AddDays(5);
            var rolledBack = Service();
            Assert.True(rolledBack.Trial.ClockRollback);
            Assert.Equal(LicenseMode.TrialExpired, rolledBack.Mode);
            Assert.StartsWith("Das Systemdatum liegt vor", rolledBack.ExpiredMessage);

            // A store whose content is not a valid signed record marks the trial as tampered and
            // ends it. A new folder keeps any earlier state out of this check.
            string store = Path.Combine(_folder, "fremd.dat");
            System.IO.File.WriteAllText(store, "Testphase bis 2099");
            var tampered = new LicenseService(TestSetup.Folder(), _installation, new ITrialStore[] { new FileTrialStore(store) }, () => _now);
            Assert.True(tampered.Trial.Tampered);
            Assert.Equal(LicenseMode.TrialExpired, tampered.Mode);
        }

        /// <summary>
        /// Reminders fall due when the days left reach 14, 7 and 1, once per step. Day 80 leaves 10
        /// days, inside the 14-day step, so one reminder comes and the next call gives none. Day 84
        /// leaves 6 days, inside the 7-day step. A new service at that time gives none, so a step
        /// already shown is kept across instances. Day 89.5 leaves half a day, which is reported as
        /// one day.
        /// </summary>
        [Fact]
        public void ReminderComesAt14_7And1DaysOncePerStep()
        {
            var service = Service();
            _now = Start.AddDays(50);
            Assert.Null(service.DueReminder());
            _now = Start.AddDays(80);
            Assert.StartsWith("Ihre kostenlose Testphase endet in 10 Tagen", service.DueReminder());
            Assert.Null(service.DueReminder());
            _now = Start.AddDays(84);
            Assert.NotNull(service.DueReminder());
            Assert.Null(Service().DueReminder());
            _now = Start.AddDays(89.5);
            Assert.StartsWith("Ihre kostenlose Testphase endet in einem Tag", service.DueReminder());
        }

        /// <summary>
        /// A correctly signed licence for this installation switches the mode to Licensed with its
        /// household count and is written to LicensePath. After 366 days, past the 365-day
        /// validity, the same service reports LicenseExpired with a limit of 0.
        /// </summary>
        [Fact]
        public void ImportAcceptsAValidLicenceUntilItExpires()
        {
            using var key = RSA.Create(2048);
            var service = Service();
            service.Import(File(Signed(key, Licence())), key.ToXmlString(false));
            Assert.Equal((LicenseMode.Licensed, 3), (service.Mode, service.ProfileLimit));
            Assert.StartsWith("Freigeschaltet · 3 Haushalte · gültig bis ", service.Status);
            Assert.True(System.IO.File.Exists(service.LicensePath));

            _now = Start.AddDays(366);
            Assert.Equal((LicenseMode.LicenseExpired, 0), (service.Mode, service.ProfileLimit));
            Assert.StartsWith("Ihre Lizenz ist am ", service.ExpiredMessage);
        }

        /// <summary>
        /// Each refusal names its own reason: a signature from another key, another installation
        /// id, and a validity that has already ended. A refused import leaves the trial in place
        /// and writes no licence file.
        /// </summary>
        [Fact]
        public void ImportRefusesBadSignatureForeignInstallationAndExpiredLicence()
        {
            using var key = RSA.Create(2048);
            using var other = RSA.Create(2048);
            var service = Service();
            var foreign = Licence();
            foreign.InstallationId = new string('A', 64);
            var expired = Licence(validUntil: Start.AddDays(-1));
            // The licence was issued before its end date, so only the expiry is at fault, not the
            // order of the two dates.
            expired.IssuedUtc = LicenseProtocol.FormatUtc(Start.AddDays(-30));

            Assert.Contains("Signatur", Assert.Throws<InvalidDataException>(() => service.Import(File(Signed(other, Licence())), key.ToXmlString(false))).Message);
            Assert.Contains("anderen Installation", Assert.Throws<InvalidDataException>(() => service.Import(File(Signed(key, foreign)), key.ToXmlString(false))).Message);
            Assert.Contains("bereits am", Assert.Throws<InvalidDataException>(() => service.Import(File(Signed(key, expired)), key.ToXmlString(false))).Message);
            Assert.Equal(LicenseMode.Trial, service.Mode);
            Assert.False(System.IO.File.Exists(service.LicensePath));
        }

        /// <summary>
        /// Verify rejects a version-one licence with max profiles 1, a customer id in the wrong
        /// form, and a licence that ends before it was issued. A payload that is not Base64 fails
        /// earlier, with FormatException.
        /// </summary>
        [Fact]
        public void VerifyRefusesLicencesWithInvalidFields()
        {
            using var key = RSA.Create(2048);
            string publicKey = key.ToXmlString(false);
            var versionOne = Licence(1);
            versionOne.Version = 1; versionOne.CustomerId = null; versionOne.ValidUntilUtc = null;
            var badCustomer = Licence();
            badCustomer.CustomerId = "K-1234";
            var endsEarly = Licence(validUntil: Start.AddDays(-1));
            foreach (var licence in new[] { versionOne, badCustomer, endsEarly })
                Assert.Throws<InvalidDataException>(() => LicenseProtocol.Verify(Signed(key, licence), _installation, publicKey));
            Assert.Throws<FormatException>(() => LicenseProtocol.Verify("{\"Payload\":\"kein base64\",\"Signature\":\"\"}", _installation, publicKey));

            // The same version-one licence passes once max profiles is 0, and the result keeps the
            // 0.
            versionOne.MaxProfiles = 0;
            Assert.Equal(0, LicenseProtocol.Verify(Signed(key, versionOne), _installation, publicKey).MaxProfiles);
        }

        /// <summary>
        /// Trial records bind the start and last-seen times to the installation id. A trailing
        /// newline is tolerated on decode. TryDecode returns false for another installation id, one
        /// changed final character, a start before the allowed lower bound, or a last-seen time
        /// before the start.
        /// </summary>
        [Fact]
        public void TrialRecordIsSignedAndBounded()
        {
            string text = TrialService.Encode(_installation, Start, Start.AddDays(3));
            Assert.True(TrialService.TryDecode(_installation, text + "\n", out var start, out var last));
            Assert.Equal((Start, Start.AddDays(3)), (start, last));
            Assert.False(TrialService.TryDecode(new string('B', 64), text, out _, out _));
            // Flips the last character between 0 and 1, so the text always differs from the
            // original.
            Assert.False(TrialService.TryDecode(_installation, text[..^1] + (text[^1] == '0' ? '1' : '0'), out _, out _));
            var early = new DateTime(2019, 12, 31, 0, 0, 0, DateTimeKind.Utc);
            Assert.False(TrialService.TryDecode(_installation, TrialService.Encode(_installation, early, Start), out _, out _));
            Assert.False(TrialService.TryDecode(_installation, TrialService.Encode(_installation, Start, Start.AddDays(-1)), out _, out _));
        }

        /// <summary>
        /// A version-1 request needs only the installation id and the customer. Version 2 is
        /// checked further: requests are refused with no contact, a customer other than the
        /// contact, 10001 households, another product or a lower-case installation id.
        /// </summary>
        [Fact]
        public void RequestsFollowTheRulesOfTheirVersion()
        {
            var contact = new CustomerData { LastName = "Müller", FirstName = "Anna", Street = "Hauptstraße 1", PostalCode = "10115", City = "Berlin", Mobile = "+4915123847561", Email = "anna@beispiel-mail.de" };
            var first = new ActivationRequest { InstallationId = _installation, Customer = "Anna Müller" };
            Assert.Equal("Anna Müller", LicenseProtocol.ReadRequest(LicenseProtocol.Json(first)).Customer);

            var second = new ActivationRequest { Version = 2, InstallationId = _installation, Customer = "Anna Müller", Contact = contact, RequestedProfiles = 4 };
            Assert.Equal(4, LicenseProtocol.ReadRequest(LicenseProtocol.Json(second)).RequestedProfiles);
            foreach (var broken in new Action<ActivationRequest>[] { r => r.Contact = null, r => r.Customer = "Jemand Anderes", r => r.RequestedProfiles = 10001, r => r.Product = "Anderes", r => r.InstallationId = _installation.ToLowerInvariant() })
            {
                var request = new ActivationRequest { Version = 2, InstallationId = _installation, Customer = "Anna Müller", Contact = contact, RequestedProfiles = 4 };
                broken(request);
                Assert.Throws<InvalidDataException>(() => LicenseProtocol.ReadRequest(LicenseProtocol.Json(request)));
            }
        }

        /// <summary>
        /// ParseUtc maps empty text to null and converts an explicit offset to UTC, so 11:00 at
        /// +01:00 becomes 10:00. Text without an offset is read as UTC without shifting the hour,
        /// and unreadable text is refused. FormatUtc drops the milliseconds.
        /// </summary>
        [Fact]
        public void DatesAreUtcWithSecondPrecision()
        {
            Assert.Null(LicenseProtocol.ParseUtc(""));
            Assert.Equal(new DateTime(2026, 3, 1, 10, 0, 0, DateTimeKind.Utc), LicenseProtocol.ParseUtc("2026-03-01T11:00:00+01:00"));
            Assert.Equal(DateTimeKind.Utc, LicenseProtocol.ParseUtc("2026-03-01 10:00:00").Value.Kind);
            Assert.Equal(10, LicenseProtocol.ParseUtc("2026-03-01 10:00:00").Value.Hour);
            Assert.Throws<InvalidDataException>(() => LicenseProtocol.ParseUtc("morgen"));
            Assert.Equal("2026-03-01T10:00:00Z", LicenseProtocol.FormatUtc(new DateTime(2026, 3, 1, 10, 0, 0, 999, DateTimeKind.Utc)));
        }

        /// <summary>
        /// Generate asks the predicate whether a candidate is taken and tries again while it is.
        /// The first two candidates are taken and the third is free, so there are exactly 3 calls.
        /// If every candidate is taken it gives up with InvalidOperationException. IsValid refuses
        /// an id mixing 0 and O, and an id in lower case.
        /// </summary>
        [Fact]
        public void CustomerIdsAvoidTakenOnesAndAmbiguousLetters()
        {
            int calls = 0;
            string id = CustomerIds.Generate(candidate => ++calls < 3);
            Assert.Equal(3, calls);
            Assert.True(CustomerIds.IsValid(id));
            Assert.Throws<InvalidOperationException>(() => CustomerIds.Generate(_ => true));
            Assert.False(CustomerIds.IsValid("K-0O00-0000"));
            Assert.False(CustomerIds.IsValid("k-abcd-efgh"));
        }
    }
}
