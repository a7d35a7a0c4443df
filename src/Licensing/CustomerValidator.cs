/*
 * Checks and normalizes customer contact data before an activation request is built. Validate
 * trims a copy of the input into result.Data, checks each field, and records at most one message
 * per field key instead of throwing. On success it rewrites the mobile number to E.164 and
 * lowercases the e-mail domain. Postal code and city are checked against a German postal directory
 * loaded lazily from an embedded tab-separated resource on first use.
 */
using System;
using PhoneNumbers;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text.RegularExpressions;

namespace BelbeZa.Haushaltsplan.Licensing
{
    public sealed class CustomerValidation
    {
        public CustomerData Data { get; set; }
        /// <summary>
        /// Keys are property names, so a later check on the same field overwrites the earlier
        /// message.
        /// </summary>
        public Dictionary<string, string> Errors { get; } = new Dictionary<string, string>();
        public bool IsValid => Errors.Count == 0;
        public string Message => string.Join("\n", Errors.Values);
    }

    public static class CustomerValidator
    {
        /// <summary>
        /// A domain is blocked on an exact match or when it is a subdomain of one of these.
        /// </summary>
        private static readonly string[] BlockedDomains = { "example.com", "example.net", "example.org", "mailinator.com", "guerrillamail.com", "guerrillamail.net", "10minutemail.com", "tempmail.com", "yopmail.com" };
        private static readonly HashSet<string> PlaceholderNames = new HashSet<string>(new[] { "test", "asdf", "qwertz", "qwerty", "xxx", "xxxx", "dummy", "unbekannt" }, StringComparer.OrdinalIgnoreCase);
        private static readonly Lazy<Dictionary<string, List<string>>> PostalCodes = new Lazy<Dictionary<string, List<string>>>(LoadPostalCodes);

        public static IList<string> Cities(string postalCode)
        {
            // A copy is returned so callers cannot change the shared cached lists.
            if (!PostalCodes.Value.TryGetValue((postalCode ?? "").Trim(), out var cities)) return new string[0];
            return cities.ToArray();
        }

        private static Dictionary<string, List<string>> LoadPostalCodes()
        {
            var result = new Dictionary<string, List<string>>();
            using (var stream = typeof(CustomerValidator).Assembly.GetManifestResourceStream("BelbeZa.Postleitzahlen-DE.tsv") ?? throw new InvalidDataException("Das Postleitzahlenverzeichnis fehlt."))
            using (var reader = new StreamReader(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var fields = line.Split('\t');
                    // Lines without exactly two tab-separated fields are skipped. Repeated postal
                    // codes collect several cities under one key.
                    if (fields.Length != 2) continue;
                    if (!result.TryGetValue(fields[0], out var cities)) result[fields[0]] = cities = new List<string>();
                    cities.Add(fields[1]);
                }
            }
            return result;
        }

        public static string NormalizeCity(string value)
        {
            // Lowercasing comes first, so uppercase umlauts are folded too. For example, "Köln"
            // and "Koeln" both become "koeln", and "Frankfurt am Main" becomes "frankfurtammain".
            return Regex.Replace((value ?? "").ToLowerInvariant().Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue").Replace("ß", "ss"), @"[^\p{L}\p{N}]", "");
        }

        public static bool IsFakeNumber(string nationalNumber)
        {
            // A national number with fewer than 7 digits is treated as a placeholder.
            if (nationalNumber.Length < 7) return true;
            var majorPart = nationalNumber.Substring(nationalNumber.Length - 7);
            // Only the last seven digits are checked. "1511111111" ends in "1111111" (one distinct
            // digit) and "1761234567" ends in "1234567" (an ascending run), so both count as
            // placeholders.
            return majorPart.Distinct().Count() == 1 || "01234567890123456789".Contains(majorPart) || "98765432109876543210".Contains(majorPart);
        }

        public static CustomerValidation Validate(CustomerData input)
        {
            var result = new CustomerValidation { Data = (input ?? new CustomerData()).Trimmed() };
            var d = result.Data;
            // Kundennamen erlauben Kombinationszeichen (A\u0308) und Typografie.
            CheckName(result, "LastName", d.LastName, "Name");
            CheckName(result, "FirstName", d.FirstName, "Vorname");
            // Deutsche Straßen mit Nummernzusätzen wie „12a“ oder „12-14“ erlauben.
            if (d.Street.Length > 120 || !Regex.IsMatch(d.Street, @"\A[\p{L}\p{M}\p{N} .,'’/()\-]+\s+[1-9][0-9]{0,4}(?:\s?[\p{L}]|\s?[-/]\s?[0-9]{1,4}[\p{L}]?)?\z") || !d.Street.Any(char.IsLetter))
                result.Errors["Street"] = "Straße: Bitte Straßenname und Hausnummer angeben (z. B. Hauptstraße 12a).";
            // The lookup runs even on a malformed code; it then finds no cities and the code is
            // reported as unknown.
            var cities = Cities(d.PostalCode);
            if (!Regex.IsMatch(d.PostalCode, @"\A[0-9]{5}\z") || cities.Count == 0) result.Errors["PostalCode"] = "PLZ: Bitte eine bekannte fünfstellige deutsche Postleitzahl angeben.";
            // The city-to-code comparison runs only when the code is known, so a bad postal code
            // does not also produce a mismatch message.
            if (d.City.Length < 2 || d.City.Length > 120 || d.City.Any(char.IsControl) || !d.City.Any(char.IsLetter))
                result.Errors["City"] = "Ort: Bitte einen gültigen Ort angeben.";
            else if (cities.Count > 0 && !cities.Any(x => NormalizeCity(x) == NormalizeCity(d.City)))
                result.Errors["City"] = "Ort und PLZ passen laut Verzeichnis nicht zusammen. Ortsvorschlag auswählen oder PLZ korrigieren.";
            // A coarse character filter runs before the phone library sees the text.
            if (d.Mobile.Length > 40 || !Regex.IsMatch(d.Mobile, @"\A[+0-9 ()/\-]+\z"))
                result.Errors["Mobile"] = "Mobilnummer: Bitte eine gültige Mobilfunknummer eingeben.";
            else
            {
                try
                {
                    var phones = PhoneNumberUtil.GetInstance();
                    // With "DE" as the default region, national forms like "0151 …" parse; other
                    // countries need a leading + and country code.
                    var parsed = phones.Parse(d.Mobile, "DE");
                    var type = phones.GetNumberType(parsed);
                    // FIXED_LINE_OR_MOBILE is accepted because the library returns it for numbers
                    // it cannot assign to one type. Extensions are refused.
                    if (!phones.IsValidNumber(parsed) || (type != PhoneNumberType.MOBILE && type != PhoneNumberType.FIXED_LINE_OR_MOBILE) || parsed.HasExtension)
                        result.Errors["Mobile"] = "Mobilnummer: Länge, Vorwahl oder Rufnummernart ist ungültig. Internationale Nummern mit +Ländervorwahl eingeben.";
                    else if (IsFakeNumber(parsed.NationalNumber.ToString(CultureInfo.InvariantCulture)))
                        result.Errors["Mobile"] = "Mobilnummer: Die Ziffernfolge sieht nach einer Platzhalternummer aus. Bitte prüfen.";
                    else d.Mobile = phones.Format(parsed, PhoneNumberFormat.E164);
                }
                catch (NumberParseException)
                {
                    result.Errors["Mobile"] = "Mobilnummer: Die Rufnummer konnte nicht erkannt werden.";
                }
            }
            try
            {
                // The ASCII-only pattern is stricter than MailAddress. Every format failure goes
                // through FormatException into one message.
                if (d.Email.Length > 254 || !Regex.IsMatch(d.Email, @"\A[A-Za-z0-9!#$%&'*+/=?^_`{|}~.\-]+@[A-Za-z0-9.\-]+\z")) throw new FormatException();
                var email = new MailAddress(d.Email);
                var user = email.User; var domain = email.Host.ToLowerInvariant();
                // The parsed address must round-trip to exactly the input. Each domain label must
                // be 1 to 63 characters and must not start or end with a hyphen.
                if (email.Address != d.Email || user.Length > 64 || user.StartsWith(".") || user.EndsWith(".") || user.Contains("..") ||
                    !domain.Contains(".") || domain.Split('.').Any(x => x.Length == 0 || x.Length > 63 || x.StartsWith("-") || x.EndsWith("-"))) throw new FormatException();
                // The placeholder check on the local part is a whole-word match, so "test" is
                // refused but "tester" passes; reserved test domains are refused as well.
                if (Regex.IsMatch(user, @"\A(test|fake|asdf|qwertz|qwerty|xxx+|dummy|noreply|no-reply|nomail)\z", RegexOptions.IgnoreCase) ||
                    BlockedDomains.Any(x => domain == x || domain.EndsWith("." + x, StringComparison.Ordinal)) || domain.EndsWith(".invalid") || domain.EndsWith(".test") || domain.EndsWith(".localhost"))
                    result.Errors["Email"] = "E-Mail: Bitte eine persönliche, erreichbare Adresse statt einer Platzhalter- oder bekannten Wegwerfadresse verwenden.";
                else d.Email = user + "@" + domain;
            }
            catch (FormatException)
            {
                result.Errors["Email"] = "E-Mail: Bitte eine vollständige gültige Adresse angeben (z. B. vorname.name@anbieter.de).";
            }
            return result;
        }

        private static void CheckName(CustomerValidation result, string key, string value, string label)
        {
            // Names are 1 to 70 letters, marks, spaces, dots, apostrophes or hyphens. The
            // placeholder list matches the whole value ignoring case, so "Test" is refused but
            // "Testmann" passes.
            if (value.Length < 1 || value.Length > 70 || !Regex.IsMatch(value, @"\A[\p{L}\p{M} .'’\-]+\z") || !value.Any(char.IsLetter) || PlaceholderNames.Contains(value))
                result.Errors[key] = label + ": Bitte einen gültigen Namen statt einer Platzhalterangabe eingeben.";
        }
    }
}
