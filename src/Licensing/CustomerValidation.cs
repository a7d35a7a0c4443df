/*
 * Checks and normalizes customer contact data for German addresses. The data is trimmed, then
 * names, street and house number, a five-digit postal code from an embedded postal-code-to-city
 * table, the city that goes with it, a mobile number through libphonenumber, and an email address
 * are each checked, including placeholder and disposable values. Errors are keyed by property
 * name, and the normalized data is returned even when errors exist. Only a mobile number or email
 * that passes is rewritten in canonical form.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Reflection;
using System.Text.RegularExpressions;
using PhoneNumbers;

namespace BelbeZa.Haushaltsplan.Licensing
{
    public sealed class CustomerValidation
    {
        public CustomerData Data { get; set; }
        /// <summary>
        /// There is at most one message per field; a later check for the same key overwrites an
        /// earlier one.
        /// </summary>
        public Dictionary<string, string> Errors { get; } = new Dictionary<string, string>();
        public bool IsValid => Errors.Count == 0;
        public string Message => string.Join("\n", Errors.Values);
    }

    public static class CustomerValidator
    {
        /// <summary>
        /// The table is loaded once, on first use. Lazy's default mode makes this thread-safe, and
        /// an exception from the loader is cached and thrown again on later reads.
        /// </summary>
        private static readonly Lazy<Dictionary<string, List<string>>> PostalCodes = new Lazy<Dictionary<string, List<string>>>(LoadPostalCodes);
        /// <summary>
        /// Compared case-insensitively against the whole trimmed name, not against parts of it.
        /// </summary>
        private static readonly HashSet<string> PlaceholderNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "test", "asdf", "qwertz", "qwerty", "xxx", "xxxx", "dummy", "unbekannt" };
        /// <summary>
        /// A domain matches when it equals an entry or is a subdomain of one.
        /// </summary>
        private static readonly string[] BlockedDomains = { "example.com", "example.net", "example.org", "mailinator.com",
            "guerrillamail.com", "guerrillamail.net", "10minutemail.com", "tempmail.com", "yopmail.com" };
        public static IList<string> Cities(string postalCode)
        {
            // An unknown or null code gives an empty array. Returning a copy keeps callers from
            // changing the cached lists.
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
                    var parts = line.Split('\t');
                    // Lines without exactly one tab are skipped. A code can appear on several
                    // lines, each adding another city.
                    if (parts.Length != 2) continue;
                    if (!result.TryGetValue(parts[0], out var cities)) result[parts[0]] = cities = new List<string>();
                    cities.Add(parts[1]);
                }
            }
            return result;
        }

        public static string NormalizeCity(string value)
        {
            // Lowercasing first means capital umlauts are replaced too. Everything except letters
            // and digits is then removed, so "Görlitz" becomes "goerlitz" and "Frankfurt am Main"
            // becomes "frankfurtammain".
            string text = (value ?? "").ToLowerInvariant().Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue").Replace("ß", "ss");
            return Regex.Replace(text, @"[^\p{L}\p{N}]", "");
        }

        public static bool IsFakeNumber(string nationalNumber)
        {
            // Fewer than seven digits counts as fake. Otherwise the last seven digits are checked:
            // one repeated digit, or a run upward or downward that may wrap past 9, so "1234567"
            // and "8901234" are both flagged.
            if (nationalNumber.Length < 7) return true;
            var tail = nationalNumber.Substring(nationalNumber.Length - 7);
            return tail.Distinct().Count() == 1 || "01234567890123456789".Contains(tail) || "98765432109876543210".Contains(tail);
        }

        private static void CheckName(CustomerValidation result, string key, string value, string label)
        {
            // A name has 1 to 70 characters made of letters, combining marks, spaces, dots,
            // apostrophes or hyphens, holds at least one letter, and is not a listed placeholder.
            if (value.Length < 1 || value.Length > 70 || !Regex.IsMatch(value, @"\A[\p{L}\p{M} .'’\-]+\z")
                || !value.Any(char.IsLetter) || PlaceholderNames.Contains(value))
                result.Errors[key] = label + ": Bitte einen gültigen Namen statt einer Platzhalterangabe eingeben.";
        }

        public static CustomerValidation Validate(CustomerData input)
        {
            // Null input is treated as an empty record, so every field fails instead of the call
            // throwing.
            var result = new CustomerValidation { Data = (input ?? new CustomerData()).Trimmed() };
            var d = result.Data;
            CheckName(result, nameof(d.LastName), d.LastName, "Name");
            CheckName(result, nameof(d.FirstName), d.FirstName, "Vorname");
            // Street text, whitespace, then a house number from 1 to 99999 with no leading zero.
            // An optional letter, or a dash or slash part such as "12-14" or "12/3a", may follow.
            if (d.Street.Length > 120 || !Regex.IsMatch(d.Street, @"\A[\p{L}\p{M}\p{N} .,'’/()\-]+\s+[1-9][0-9]{0,4}(?:\s?[\p{L}]|\s?[-/]\s?[0-9]{1,4}[\p{L}]?)?\z") || !d.Street.Any(char.IsLetter))
                result.Errors[nameof(d.Street)] = "Straße: Bitte Straßenname und Hausnummer angeben (z. B. Hauptstraße 12a).";
            var validCities = Cities(d.PostalCode);
            // Both checks run: a five-digit code that is not in the table is also rejected.
            if (!Regex.IsMatch(d.PostalCode, @"\A[0-9]{5}\z") || validCities.Count == 0)
                result.Errors[nameof(d.PostalCode)] = "PLZ: Bitte eine bekannte fünfstellige deutsche Postleitzahl angeben.";
            if (d.City.Length < 2 || d.City.Length > 120 || d.City.Any(char.IsControl) || !d.City.Any(char.IsLetter))
                result.Errors[nameof(d.City)] = "Ort: Bitte einen gültigen Ort angeben.";
            else if (validCities.Count > 0 && !validCities.Any(c => NormalizeCity(c) == NormalizeCity(d.City)))
                result.Errors[nameof(d.City)] = "Ort und PLZ passen laut Verzeichnis nicht zusammen. Ortsvorschlag auswählen oder PLZ korrigieren.";
            // This character filter rejects letters and other symbols before the number is parsed.
            if (d.Mobile.Length > 40 || !Regex.IsMatch(d.Mobile, @"\A[+0-9 ()/\-]+\z"))
                result.Errors[nameof(d.Mobile)] = "Mobilnummer: Bitte eine gültige Mobilfunknummer eingeben.";
            else
            {
                try
                {
                    var phone = PhoneNumberUtil.GetInstance();
                    // "DE" is the default region, so a number such as 0171… is read as German,
                    // while other countries need the + prefix.
                    var number = phone.Parse(d.Mobile, "DE");
                    var type = phone.GetNumberType(number);
                    // Fixed-line-only numbers and numbers with an extension are rejected;
                    // FIXED_LINE_OR_MOBILE is accepted because the library cannot always tell the
                    // two apart.
                    if (!phone.IsValidNumber(number) || (type != PhoneNumberType.MOBILE && type != PhoneNumberType.FIXED_LINE_OR_MOBILE) || number.HasExtension)
                        result.Errors[nameof(d.Mobile)] = "Mobilnummer: Länge, Vorwahl oder Rufnummernart ist ungültig. Internationale Nummern mit +Ländervorwahl eingeben.";
                    else if (IsFakeNumber(number.NationalNumber.ToString(CultureInfo.InvariantCulture)))
                        result.Errors[nameof(d.Mobile)] = "Mobilnummer: Die Ziffernfolge sieht nach einer Platzhalternummer aus. Bitte prüfen.";
                    else d.Mobile = phone.Format(number, PhoneNumberFormat.E164);
                }
                catch (NumberParseException) { result.Errors[nameof(d.Mobile)] = "Mobilnummer: Die Rufnummer konnte nicht erkannt werden."; }
            }
            try
            {
                // The address must be ASCII only before MailAddress parses it. Any rejection from
                // here on goes through FormatException to the same message.
                if (d.Email.Length > 254 || !Regex.IsMatch(d.Email, @"\A[A-Za-z0-9!#$%&'*+/=?^_`{|}~.\-]+@[A-Za-z0-9.\-]+\z"))
                    throw new FormatException();
                var mail = new MailAddress(d.Email);
                string user = mail.User; string domain = mail.Host.ToLowerInvariant();
                // The parsed address must equal the input exactly, which rules out display names
                // and angle brackets. The local part has at most 64 characters with no leading,
                // trailing or doubled dot. The domain needs a dot and labels of 1 to 63 characters
                // that do not start or end with a hyphen.
                if (mail.Address != d.Email || user.Length > 64 || user.StartsWith(".") || user.EndsWith(".") || user.Contains("..")
                    || !domain.Contains(".") || domain.Split('.').Any(x => x.Length == 0 || x.Length > 63 || x.StartsWith("-") || x.EndsWith("-")))
                    throw new FormatException();
                // The local-part check matches the whole local part ignoring case, and "xxx+"
                // means three or more x.
                if (Regex.IsMatch(user, @"\A(test|fake|asdf|qwertz|qwerty|xxx+|dummy|noreply|no-reply|nomail)\z", RegexOptions.IgnoreCase)
                    || BlockedDomains.Any(x => domain == x || domain.EndsWith("." + x, StringComparison.Ordinal)) || domain.EndsWith(".invalid") || domain.EndsWith(".test") || domain.EndsWith(".localhost"))
                    result.Errors[nameof(d.Email)] = "E-Mail: Bitte eine persönliche, erreichbare Adresse statt einer Platzhalter- oder bekannten Wegwerfadresse verwenden.";
                else d.Email = user + "@" + domain;
            }
            catch (FormatException) { result.Errors[nameof(d.Email)] = "E-Mail: Bitte eine vollständige gültige Adresse angeben (z. B. vorname.name@anbieter.de)."; }
            return result;
        }
    }
}
