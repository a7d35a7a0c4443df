/*
 * Reads, parses and checks the licensing JSON documents, capped at 32 KiB. Parse refuses type
 * names, deep nesting and unknown properties. ReadRequest accepts version 1 and 2 requests, and
 * version 2 must also carry contact data and a profile count. Verify checks an RSA SHA-256
 * signature over the raw payload bytes before parsing them, then checks the fields and that the
 * license belongs to the given installation. Json is the shared indented serializer that other
 * files use to send, store and compare data.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace BelbeZa.Haushaltsplan.Licensing
{
    public static class LicenseProtocol
    {
        public const string Product = "BelbeZa.Haushaltsplan";
        public const int MaximumFileBytes = 32 * 1024;

        public static string ReadFile(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The size is checked before anything is read.
                if (stream.Length > MaximumFileBytes) throw new InvalidDataException("Die Lizenzdatei ist zu groß.");
                // The strict UTF-8 decoder throws on invalid bytes instead of replacing them.
                using (var reader = new StreamReader(stream, new UTF8Encoding(false, true), true))
                    return reader.ReadToEnd();
            }
        }

        private static T Parse<T>(string text) where T : class
        {
            // The limit counts UTF-8 bytes, not characters: 16384 "ä" characters are 32768 bytes
            // and still pass.
            if (string.IsNullOrWhiteSpace(text) || Encoding.UTF8.GetByteCount(text) > MaximumFileBytes) throw new InvalidDataException("Leere oder zu große Lizenzdatei.");
            var result = Newtonsoft.Json.JsonConvert.DeserializeObject<T>(text, new Newtonsoft.Json.JsonSerializerSettings
            {
                TypeNameHandling = Newtonsoft.Json.TypeNameHandling.None,
                MaxDepth = 8,
                MissingMemberHandling = Newtonsoft.Json.MissingMemberHandling.Error
            });
            if (result == null) throw new InvalidDataException("Ungültige Lizenzdaten.");
            return result;
        }

        /// <summary>
        /// Only uppercase hex is accepted, so a lowercase id fails.
        /// </summary>
        public static bool ValidInstallationId(string value) { return Regex.IsMatch(value ?? "", @"\A[A-F0-9]{64}\z"); }

        public static ActivationRequest ReadRequest(string text)
        {
            var request = Parse<ActivationRequest>(text);
            if ((request.Version != 1 && request.Version != 2) || request.Product != Product || !ValidInstallationId(request.InstallationId) || !Guid.TryParse(request.RequestId, out _) ||
                request.Customer == null || request.Customer.Length > 150)
                throw new InvalidDataException("Die Freischaltanforderung ist ungültig oder gehört zu einem anderen Produkt.");
            // The version 2 checks require Customer to equal Contact.FullName, so the two cannot
            // disagree.
            if (request.Version == 2 && (request.Contact == null || !request.Contact.HasRequiredFields() || request.Contact.FullName != request.Customer ||
                request.RequestedProfiles < 0 || request.RequestedProfiles == 1 || request.RequestedProfiles > 10000))
                throw new InvalidDataException("Kundendaten oder gewünschte Profilanzahl fehlen in der Anforderung.");
            return request;
        }

        public static LicenseData Verify(string text, string installationId, string publicKey)
        {
            var envelope = Parse<SignedLicense>(text);
            // A null field decodes as empty and then fails the signature check; malformed base64
            // throws FormatException here.
            var payload = Convert.FromBase64String(envelope.Payload ?? "");
            var signature = Convert.FromBase64String(envelope.Signature ?? "");
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(publicKey);
                // The payload is parsed only after the signature holds for its exact bytes.
                if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new InvalidDataException("Die Signatur der Lizenz ist ungültig.");
            }
            var data = Parse<LicenseData>(new UTF8Encoding(false, true).GetString(payload));
            // Only version 1 payloads are accepted. MaxProfiles follows the same rule as requested
            // profiles: 0, or 2 to 10000.
            if (data.Version != 1 || data.Product != Product || !Guid.TryParse(data.LicenseId, out _) || !Guid.TryParse(data.RequestId, out _) ||
                !DateTime.TryParse(data.IssuedUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out _) || string.IsNullOrWhiteSpace(data.Customer) || data.Customer.Length > 150 ||
                data.MaxProfiles < 0 || data.MaxProfiles == 1 || data.MaxProfiles > 10000)
                throw new InvalidDataException("Die Lizenz enthält ungültige Angaben.");
            // The comparison is ordinal, so case differences count as another installation.
            if (!ValidInstallationId(data.InstallationId) || !string.Equals(data.InstallationId, installationId, StringComparison.Ordinal)) throw new InvalidDataException("Diese Lizenz gehört zu einer anderen Installation.");
            return data;
        }

        /// <summary>
        /// Prepare compares contacts through this output, so it must stay the same for equal data.
        /// </summary>
        public static string Json(object value) { return Newtonsoft.Json.JsonConvert.SerializeObject(value, Newtonsoft.Json.Formatting.Indented); }
    }
}
