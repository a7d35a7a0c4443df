/*
 * Defines the JSON shapes for activation requests and signed licenses and the rules for reading
 * them. Parse caps the size and deserializes strictly, so unknown members fail and dates stay
 * strings. ReadRequest checks a request file. Verify checks an RSA SHA-256 signature over the raw
 * payload bytes before it parses them, then applies the rules for each version and matches the
 * installation. ParseUtc and FormatUtc convert timestamps.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace BelbeZa.Haushaltsplan.Licensing
{
    public sealed class ActivationRequest
    {
        /// <summary>
        /// Requests default to version 1; Prepare sets version 2, which requires the Contact block.
        /// </summary>
        public int Version { get; set; } = 1;
        public string Product { get; set; } = LicenseProtocol.Product;
        public string InstallationId { get; set; }
        /// <summary>
        /// Every new instance gets a fresh GUID. Deserialization overwrites it with the stored
        /// value.
        /// </summary>
        public string RequestId { get; set; } = Guid.NewGuid().ToString("D");
        public string Customer { get; set; } = "";
        public string CreatedUtc { get; set; } = DateTime.UtcNow.ToString("O");
        public CustomerData Contact { get; set; }
        public int RequestedProfiles { get; set; }
    }

    public sealed class LicenseData
    {
        public int Version { get; set; } = 2;
        public string Product { get; set; } = LicenseProtocol.Product;
        public string LicenseId { get; set; } = Guid.NewGuid().ToString("D");
        public string RequestId { get; set; }
        public string InstallationId { get; set; }
        public string Customer { get; set; }
        public int MaxProfiles { get; set; }
        public string IssuedUtc { get; set; } = DateTime.UtcNow.ToString("O");
        public string CustomerId { get; set; }
        public string ValidUntilUtc { get; set; }
        public string Reference { get; set; }
        /// <summary>
        /// Reading this throws InvalidDataException if ValidUntilUtc cannot be parsed.
        /// </summary>
        [JsonIgnore]
        public DateTime? ValidUntil => LicenseProtocol.ParseUtc(ValidUntilUtc);
    }

    public sealed class SignedLicense
    {
        /// <summary>
        /// Both are base64. The signature covers the decoded payload bytes, not the JSON text.
        /// </summary>
        public string Payload { get; set; }
        public string Signature { get; set; }
    }

    public static class LicenseProtocol
    {
        public const string Product = "BelbeZa.Haushaltsplan";
        public const int MaximumFileBytes = 32 * 1024;
        public const int MaximumProfiles = 10000;

        public static string ReadFile(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (stream.Length > MaximumFileBytes) throw new InvalidDataException("Die Lizenzdatei ist zu groß.");
                // The decoder throws on invalid UTF-8, and a byte order mark is detected and
                // skipped.
                using (var reader = new StreamReader(stream, new UTF8Encoding(false, true), true)) return reader.ReadToEnd();
            }
        }

        private static T Parse<T>(string text) where T : class
        {
            // The limit counts UTF-8 bytes rather than characters, to match the file cap.
            if (string.IsNullOrWhiteSpace(text) || Encoding.UTF8.GetByteCount(text) > MaximumFileBytes)
                throw new InvalidDataException("Leere oder zu große Lizenzdatei.");
            var data = JsonConvert.DeserializeObject<T>(text, new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.None,
                MaxDepth = 8,
                MissingMemberHandling = MissingMemberHandling.Error,
                DateParseHandling = DateParseHandling.None
            });
            if (data == null) throw new InvalidDataException("Ungültige Lizenzdaten.");
            return data;
        }

        /// <summary>
        /// Exactly 64 uppercase hex digits; lowercase is rejected.
        /// </summary>
        public static bool ValidInstallationId(string value) { return Regex.IsMatch(value ?? "", "\\A[A-F0-9]{64}\\z"); }
        /// <summary>
        /// Null is allowed; otherwise 1 to 40 letters, digits or hyphens, not starting with a
        /// hyphen.
        /// </summary>
        public static bool ValidReference(string value) { return value == null || Regex.IsMatch(value, "\\A[A-Za-z0-9][A-Za-z0-9-]{0,39}\\z"); }

        public static DateTime? ParseUtc(string value)
        {
            if (string.IsNullOrEmpty(value)) return null;
            // A value with no offset is taken as UTC; a value with an offset is converted to UTC.
            if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed))
                throw new InvalidDataException("Ungültiges Datum in der Lizenz.");
            return DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
        }
        /// <summary>
        /// Written to whole seconds with a Z suffix; fractions of a second are dropped.
        /// </summary>
        public static string FormatUtc(DateTime value) { return value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture); }

        public static ActivationRequest ReadRequest(string text)
        {
            var request = Parse<ActivationRequest>(text);
            if ((request.Version != 1 && request.Version != 2) || request.Product != Product || !ValidInstallationId(request.InstallationId)
                || !Guid.TryParse(request.RequestId, out _) || request.Customer == null || request.Customer.Length > 150)
                throw new InvalidDataException("Die Freischaltanforderung ist ungültig oder gehört zu einem anderen Produkt.");
            // Version 2 needs every contact field, FullName equal to Customer, and 0 to 10000
            // profiles.
            if (request.Version == 2 && (request.Contact == null || !request.Contact.HasRequiredFields()
                || request.Contact.FullName != request.Customer || request.RequestedProfiles < 0 || request.RequestedProfiles > LicenseProtocol.MaximumProfiles))
                throw new InvalidDataException("Kundendaten oder gewünschte Anzahl der Haushalte fehlen in der Anforderung.");
            return request;
        }

        public static LicenseData Verify(string text, string installationId, string publicKey)
        {
            var signed = Parse<SignedLicense>(text);
            // A missing field decodes to an empty array, which then fails verification; invalid
            // base64 throws FormatException.
            byte[] payload = Convert.FromBase64String(signed.Payload ?? ""),
                   signature = Convert.FromBase64String(signed.Signature ?? "");
            using (var rsa = new RSACryptoServiceProvider())
            {
                // The imported public key is not kept in a key container.
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(publicKey);
                // The signature is checked before any payload content is parsed or trusted.
                if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature))
                    throw new InvalidDataException("Die Signatur der Lizenz ist ungültig.");
            }
            var license = Parse<LicenseData>(new UTF8Encoding(false, true).GetString(payload));
            if ((license.Version != 1 && license.Version != 2) || license.Product != Product
                || !Guid.TryParse(license.LicenseId, out _) || !Guid.TryParse(license.RequestId, out _)
                || !DateTime.TryParse(license.IssuedUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var issued)
                || string.IsNullOrWhiteSpace(license.Customer) || license.Customer.Length > 150 || license.MaxProfiles < 0 || license.MaxProfiles > MaximumProfiles)
                throw new InvalidDataException("Die Lizenz enthält ungültige Angaben.");
            // Version 1 licenses must not carry any version-2 fields, and MaxProfiles may not be
            // 1.
            if (license.Version == 1 && (license.MaxProfiles == 1 || license.CustomerId != null || license.ValidUntilUtc != null || license.Reference != null))
                throw new InvalidDataException("Die Lizenz enthält ungültige Angaben.");
            // CustomerId must pass CustomerIds.IsValid, and Reference must be null or match
            // ValidReference.
            if (license.Version == 2 && (!CustomerIds.IsValid(license.CustomerId) || !ValidReference(license.Reference)))
                throw new InvalidDataException("Die Lizenz enthält eine ungültige Kunden- oder Bestellnummer.");
            // Only an end date earlier than the issue time is rejected; no end date means none is
            // checked.
            if (license.Version == 2 && license.ValidUntil is DateTime end && end < issued.ToUniversalTime())
                throw new InvalidDataException("Die Lizenz endet vor ihrem Ausstellungsdatum.");
            // Compared ordinally, so case matters. Because the license value must be valid, a
            // malformed installationId argument can never match.
            if (!ValidInstallationId(license.InstallationId) || !string.Equals(license.InstallationId, installationId, StringComparison.Ordinal))
                throw new InvalidDataException("Diese Lizenz gehört zu einer anderen Installation.");
            return license;
        }

        /// <summary>
        /// Indented JSON, used for stored data, request bodies and the contact comparison in
        /// Prepare.
        /// </summary>
        public static string Json(object value) { return JsonConvert.SerializeObject(value, Formatting.Indented); }
    }
}
