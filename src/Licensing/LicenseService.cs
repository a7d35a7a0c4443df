/*
 * Decides what the user may do with the data. A license file is checked against an embedded RSA
 * public key and this installation's id; a trial kept in several ITrialStore copies is the
 * fallback. From these the code derives the mode, the household limit, the end date and German
 * status, block and reminder texts. The constructor must run first: it creates the directory,
 * fixes the installation id, builds the trial and then calls Reload. Import replaces the stored
 * file, and WriteAtomic serves the license, reminder, token and file-store writes alike. The file
 * also generates customer ids and reads a validated yearly price catalogue.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace BelbeZa.Haushaltsplan.Licensing
{
    /// <summary>
    /// Customer ids have the form K-XXXX-XXXX over 32 symbols: the digits and the letters without
    /// I, L, O and U. The regex in IsValid and the Alphabet constant accept exactly the same set.
    /// </summary>
    public static class CustomerIds
    {
        private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

        public static bool IsValid(string value)
        {
            // \A and \z anchor the whole string, so a trailing newline fails, unlike with $. Null
            // is treated as empty and fails, and lowercase letters fail too.
            return System.Text.RegularExpressions.Regex.IsMatch(
                value ?? "", @"\AK-[0-9A-HJKMNP-TV-Z]{4}-[0-9A-HJKMNP-TV-Z]{4}\z");
        }

        /// <summary>
        /// The exists callback tells whether an id is already taken; passing null skips that check,
        /// and the first candidate is returned.
        /// </summary>
        public static string Generate(Func<string, bool> exists)
        {
            var bytes = new byte[8];
            using (var rng = RandomNumberGenerator.Create())
            {
                // Up to 100 random candidates are tried before giving up with an exception.
                for (var attempt = 0; attempt < 100; attempt++)
                {
                    rng.GetBytes(bytes);
                    var chars = new char[8];
                    // Masking with 31 keeps the low five bits, 0 to 31, one index per alphabet
                    // symbol, so every symbol is equally likely. Example: byte 197 & 31 = 5 gives
                    // '5'.
                    for (var i = 0; i < 8; i++) chars[i] = Alphabet[bytes[i] & 31];
                    var id = "K-" + new string(chars, 0, 4) + "-" + new string(chars, 4, 4);
                    if (exists == null || !exists(id)) return id;
                }
            }
            throw new InvalidOperationException("Es konnte keine freie Kunden-ID erzeugt werden.");
        }
    }

    /// <summary>A protected data change was blocked by license enforcement. The message is
    /// kaufmännisch und handlungsorientiert: what to do next, not only a legal threat.</summary>
    public sealed class LicenseRequiredException : InvalidOperationException
    {
        public LicenseRequiredException() : base(
            "Für diese Änderung ist eine Freischaltung erforderlich: Die Testphase oder Lizenz " +
            "ist abgelaufen, oder dieser Haushalt liegt über der freigeschalteten Anzahl. Ihre " +
            "Daten bleiben lesbar, druckbar und exportierbar. Öffnen Sie Extras → Lizenz / " +
            "Freischaltung.")
        {
        }
    }

    /// <summary>What the user may do now: work within the trial or licence, or only read after either ended.</summary>
    public enum LicenseMode { Trial, Licensed, TrialExpired, LicenseExpired }

    /// <summary>Verifies an RSA-signed license file bound to this installation.
    /// Every installation gets a 90-day trial. A license keeps working until its own
    /// ValidUntil; after that a clear message points the user to renewal.</summary>
    public sealed class LicenseService
    {
        /// <summary>German locale for all dates and price formats – deterministic regardless of
        /// the machine's regional settings, and one shared instance instead of a fresh
        /// CultureInfo at every call site.</summary>
        private static readonly System.Globalization.CultureInfo German =
            System.Globalization.CultureInfo.GetCultureInfo("de-DE");

        /// <summary>
        /// RSA public key in .NET XML form, handed to LicenseProtocol.Verify for signature checks.
        /// Holding only the public part, the program can check licenses but cannot sign them.
        /// </summary>
        private const string PublicKeyXml = "<RSAKeyValue><Modulus>zXrDB/znDwD/y7dckfLXqxeU5SJlER/a0RQK21DuPTp3taocxlopiumkp4o3YcbMMAYtkqDtJlLXDJ7D1CX5Y6To/KkmT83yo8c5HaDxAA2qnrEg4Xo3bLJlubTBMD62yVsPUpbWaJep7my+/Jfx588Rx/p8g00XJT53wyhAqfpJ2Yx55jJUIHBIq+dRU3s5PrFhx4f3bSDbqdujUfbSVUxqoPFz/cztrX/mpFADc9a7j25A3ghNVysqkFW/rvplwHLhoUg2A2p+MlB+ZWjVkpxzbX+DF9M98X790rXOwZCA0aqbjxQpa86KOCfWgKUmkgawkPaOe9PzyzxsMAVGYupNu5ex9zP2L0ekIliY5pLHFTQTQh2lDeTHiL2Pak2SBburjLB/iBKmigTpv3CQWZsN6OV6TFps7UGO8NkNrIlpDb9wLoXdKzpkP81lD3tk4WpIewEqu9QGRV4/haY/exrKhMTkO7C8nwgWJ0lt1WqPnCV8cMas/Wt/OJpqVIvx</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        private readonly string _directory;
        private readonly Func<DateTime> _clock;
        public string InstallationId { get; }
        public string LicensePath { get { return Path.Combine(_directory, "Haushaltsplan.rmc-license"); } }
        private string ReminderPath { get { return Path.Combine(_directory, "Hinweise.json"); } }
        /// <summary>
        /// Null when no license file exists or verification failed; in the second case Error holds
        /// the reason.
        /// </summary>
        public LicenseData Current { get; private set; }
        public string Error { get; private set; }
        public TrialService Trial { get; }

        /// <summary>
        /// Default setup uses a per-user local application data folder, the computed installation
        /// id, the default trial stores and UTC time.
        /// </summary>
        public LicenseService() : this(DefaultDirectory(), null, null, () => DateTime.UtcNow)
        {
        }

        /// <summary>
        /// Order matters: the directory must exist before ComputeInstallationId may write its token
        /// file and before the trial stores use it. Reload comes last because verification needs
        /// InstallationId. The trial receives one clock reading taken at construction.
        /// </summary>
        public LicenseService(string directory, string installationId, System.Collections.Generic.IEnumerable<ITrialStore> trialStores, Func<DateTime> clock)
        {
            _directory = directory;
            _clock = clock;
            Directory.CreateDirectory(_directory);
            InstallationId = installationId ?? ComputeInstallationId(_directory);
            Trial = new TrialService(InstallationId, trialStores ?? TrialService.DefaultStores(InstallationId, _directory), _clock());
            Reload();
        }

        private static string DefaultDirectory()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RM-Collection", "Haushaltsplan", "Lizenz");
        }

        /// <summary>
        /// Prefers the machine GUID from the 64-bit registry view, so 32-bit and 64-bit processes
        /// agree. Access errors are swallowed, and the code falls back to a GUID token file in the
        /// license directory.
        /// </summary>
        private static string ComputeInstallationId(string directory)
        {
            string guid = null;
            try
            {
                using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var sub = key.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    guid = sub != null ? sub.GetValue("MachineGuid") as string : null;
                }
            }
            catch (System.Security.SecurityException) { }
            catch (UnauthorizedAccessException) { }
            if (string.IsNullOrWhiteSpace(guid))
            {
                var tokenPath = Path.Combine(directory, "Installation.id");
                // The token is written only once, so the fallback id stays the same across starts.
                // A token that is not a GUID stops construction with InvalidDataException.
                if (!File.Exists(tokenPath)) WriteAtomic(tokenPath, Guid.NewGuid().ToString("D"));
                guid = LicenseProtocol.ReadFile(tokenPath).Trim();
                Guid ignored;
                if (!Guid.TryParse(guid, out ignored))
                    throw new InvalidDataException("Die gespeicherte Installationskennung ist ungültig.");
            }
            using (var sha = SHA256.Create())
            {
                // Trimming and uppercasing make different casings of one GUID give one id. The
                // result is SHA-256 as 64 uppercase hex characters, after BitConverter's dashes
                // are removed.
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(
                    "BelbeZa.Haushaltsplan|" + guid.Trim().ToUpperInvariant()));
                return BitConverter.ToString(bytes).Replace("-", "");
            }
        }

        public DateTime Now { get { return _clock(); } }
        /// <summary>The current time, but never earlier than the last recorded use, so setting
        /// the clock back does not extend a license.</summary>
        private DateTime EffectiveNow
        {
            // Returns the later of the clock and the trial's last-seen time. Example: last use on
            // 10 March, clock set back to 1 March gives 10 March, so a license valid until 5 March
            // still counts as expired.
            get { return Now <= Trial.LastSeenUtc ? Trial.LastSeenUtc : Now; }
        }
        /// <summary>
        /// A license without ValidUntil never expires; with one, the end instant itself still
        /// counts as valid.
        /// </summary>
        public bool LicenseValid { get { return Current != null && (!Current.ValidUntil.HasValue || EffectiveNow <= Current.ValidUntil.Value); } }
        /// <summary>
        /// A valid license beats the trial, and the trial check is given the raw Now. Failing both,
        /// the mode is TrialExpired when no license is loaded, even if the file exists but failed
        /// verification; otherwise it is LicenseExpired.
        /// </summary>
        public LicenseMode Mode { get { return LicenseValid ? LicenseMode.Licensed : Trial.IsActive(Now) ? LicenseMode.Trial : Current == null ? LicenseMode.TrialExpired : LicenseMode.LicenseExpired; } }
        public bool IsExpired { get { return Mode == LicenseMode.TrialExpired || Mode == LicenseMode.LicenseExpired; } }
        public int ProfileLimit
        {
            get
            {
                switch (Mode)
                {
                    case LicenseMode.Trial: return 50;
                    // MaxProfiles 0 means unlimited and maps to int.MaxValue; both expired modes
                    // return 0.
                    case LicenseMode.Licensed: return Current.MaxProfiles == 0 ? int.MaxValue : Current.MaxProfiles;
                    default: return 0;
                }
            }
        }
        public DateTime? EndUtc
        {
            get
            {
                // Null for expired modes and for an unlimited license, which makes DaysLeft 0 and
                // silences reminders.
                switch (Mode)
                {
                    case LicenseMode.Trial: return Trial.EndUtc;
                    case LicenseMode.Licensed: return Current.ValidUntil;
                    default: return null;
                }
            }
        }
        /// <summary>
        /// Rounds partial days up and never goes below 0. Example: 1.2 days remaining gives 2, 0.3
        /// gives 1, and a past end gives 0.
        /// </summary>
        public int DaysLeft { get { return EndUtc.HasValue ? Math.Max(0, (int)Math.Ceiling((EndUtc.Value - Now).TotalDays)) : 0; } }
        /// <summary>
        /// Count 0 reads as any number of households, matching MaxProfiles 0 meaning unlimited.
        /// </summary>
        public static string Households(int count) { return count == 1 ? "1 Haushalt" : count == 0 ? "beliebig viele Haushalte" : count.ToString(German) + " Haushalte"; }
        /// <summary>
        /// Converts from UTC to local time before formatting, so the shown day follows the user's
        /// time zone.
        /// </summary>
        public static string Date(DateTime utc) { return utc.ToLocalTime().ToString("dd.MM.yyyy", German); }
        private static string Days(int days) { return days == 1 ? "1 Tag" : days + " Tage"; }
        /// <summary>
        /// Separate form for use after "in", where German needs the dative.
        /// </summary>
        private static string InDays(int days) { return days == 1 ? "einem Tag" : days + " Tagen"; }
        /// <summary>Short status line shown in Extras.</summary>
        public string Status
        {
            get
            {
                switch (Mode)
                {
                    case LicenseMode.Trial: return "Testphase · noch " + Days(DaysLeft) + " (bis " + Date(Trial.EndUtc) + ") · bis zu " + TrialService.Households + " Haushalte";
                    case LicenseMode.Licensed: return "Freigeschaltet · " + Households(Current.MaxProfiles) + " · " + (Current.ValidUntil.HasValue ? "gültig bis " + Date(Current.ValidUntil.Value) : "unbefristet") + (string.IsNullOrEmpty(Current.CustomerId) ? "" : " · Kunden-Nr. " + Current.CustomerId);
                    // In LicenseExpired, Current exists and has a ValidUntil, because a license
                    // without one is always valid, so Value is present here.
                    case LicenseMode.LicenseExpired: return "Lizenz abgelaufen am " + Date(Current.ValidUntil.Value) + " · nur Lesen – bitte verlängern";
                    // Reached for TrialExpired, and tells a clock set back apart from a trial that
                    // simply ran out.
                    default: return Trial.ClockRollback ? "Testphase unterbrochen: Das Systemdatum liegt vor der letzten Nutzung · nur Lesen" : "Testphase abgelaufen · nur Lesen – bitte freischalten";
                }
            }
        }
        /// <summary>Message explaining why a data change is blocked.</summary>
        public string ExpiredMessage
        {
            get
            {
                if (Mode == LicenseMode.LicenseExpired) return "Ihre Lizenz ist am " + Date(Current.ValidUntil.Value) + " abgelaufen.\n\nIhre Haushalte und Buchungen bleiben vollständig erhalten. Sie können sie weiterhin ansehen, auswerten, drucken, exportieren und sichern. Änderungen sind erst nach der Verlängerung wieder möglich.\n\nBei laufendem Abo erhalten Sie die verlängerte Lizenzdatei per E-Mail – importieren Sie sie im folgenden Fenster.";
                // Checked only after the license case, so an expired license shows its own text
                // even when the clock was set back.
                if (Trial.ClockRollback) return "Das Systemdatum liegt vor dem Datum der letzten Nutzung. Bitte prüfen Sie Datum und Uhrzeit von Windows.\n\nBis dahin sind Ihre Daten nur lesbar. Mit einer Lizenz können Sie sofort weiterarbeiten.";
                return "Ihre kostenlose Testphase von " + TrialService.Days + " Tagen ist abgelaufen.\n\nIhre Haushalte und Buchungen bleiben vollständig erhalten. Sie können sie weiterhin ansehen, auswerten, drucken, exportieren und sichern. Zum Weiterarbeiten schalten Sie den Haushaltsplan im folgenden Fenster frei – bezahlen Sie bequem mit PayPal oder Kreditkarte.";
            }
        }
        /// <summary>Reminder text when the active access is close to its end. Remembers the last
        /// threshold shown (14, 7, then 1 days) per mode and end date, so a fresh start-up does not
        /// repeat it: a reminder is shown only when crossing into a new step.
        /// Returns null when nothing is due.</summary>
        public string DueReminder()
        {
            LicenseMode mode = Mode;
            DateTime? end = EndUtc;
            // Only active modes with an end date get reminders, so an unlimited license never
            // does.
            if (end == null || mode != LicenseMode.Trial && mode != LicenseMode.Licensed) return null;
            int daysLeft = DaysLeft;
            // Maps days left to a step. Example: 20 days gives 0 (none), 10 gives 14, 5 gives 7,
            // and 1 or 0 gives 1.
            int threshold = daysLeft <= 1 ? 1 : daysLeft <= 7 ? 7 : daysLeft <= 14 ? 14 : 0;
            if (threshold == 0) return null;
            // The key joins mode and end ticks, so switching from trial to license, or a new end
            // date, restarts the steps.
            string key = mode + "|" + end.Value.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture);
            try
            {
                if (File.Exists(ReminderPath))
                {
                    var doc = JsonConvert.DeserializeObject<ReminderState>(LicenseProtocol.ReadFile(ReminderPath));
                    // Already shown when the key matches and the stored step is no larger.
                    // Example: stored 14 and now 7 shows the reminder and stores 7; the next start
                    // at 7 returns null.
                    if (doc != null && doc.Key == key && doc.Threshold <= threshold) return null; // schon gezeigt
                }
                // The step is stored before the text is returned. If reading or writing fails, the
                // catch lets the reminder show anyway, so it may repeat.
                WriteAtomic(ReminderPath, JsonConvert.SerializeObject(new ReminderState { Key = key, Threshold = threshold }));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
            {
                // Hinweise sind nur eine Komfortfunktion – nie eine Sperre.
            }
            return mode == LicenseMode.Trial
                ? "Ihre kostenlose Testphase endet in " + InDays(daysLeft) + " am " + Date(end.Value) + ".\n\n" +
                  "Danach können Sie Ihre Daten weiterhin ansehen, drucken und exportieren, aber nicht mehr ändern. Mit der Freischaltung arbeiten Sie ohne Unterbrechung weiter.\n\nJetzt freischalten?"
                : "Ihre Lizenz ist noch " + Days(daysLeft) + " gültig (bis " + Date(end.Value) + ").\n\n" +
                  "Bei laufendem Abo erhalten Sie die verlängerte Lizenzdatei per E-Mail. Importieren Sie sie unter Extras → Lizenz / Freischaltung.\n\nLizenzfenster jetzt öffnen?";
        }
        public void Reload()
        {
            // Both values are cleared first so a removed or broken file leaves no stale license. A
            // missing file means no license and no error.
            Current = null;
            Error = null;
            if (!File.Exists(LicensePath)) return;
            // Only the listed exception types become Error; any other escapes to the caller.
            try { Current = LicenseProtocol.Verify(LicenseProtocol.ReadFile(LicensePath), InstallationId, PublicKeyXml); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException
                || ex is CryptographicException || ex is ArgumentException || ex is FormatException)
            { Error = ex.Message; }
        }
        public void Import(string source) { Import(source, PublicKeyXml); }

        /// <summary>Verify against an explicit key (tests inject a freshly generated one).</summary>
        public void Import(string source, string publicKey)
        {
            // Unlike Reload, verification errors here reach the caller unchanged.
            var raw = LicenseProtocol.ReadFile(source);
            var data = LicenseProtocol.Verify(raw, InstallationId, publicKey);
            // Judged against EffectiveNow, so a clock set back cannot revive an expired file.
            if (data.ValidUntil.HasValue && data.ValidUntil.Value < EffectiveNow)
                throw new InvalidDataException("Diese Lizenzdatei ist bereits am " + Date(data.ValidUntil.Value) + " abgelaufen. Bitte verwenden Sie die zuletzt erhaltene Lizenzdatei.");
            // The raw text is stored only after it verified, so a bad file never replaces the
            // stored one. Current is set directly, without Reload.
            WriteAtomic(LicensePath, raw);
            Current = data;
            Error = null;
        }

        public ActivationRequest Request(string customer)
        {
            // Null customer text becomes empty, and surrounding whitespace is removed.
            return new ActivationRequest { InstallationId = InstallationId, Customer = (customer ?? "").Trim() };
        }

        public static void WriteAtomic(string path, string text)
        {
            // The temp name is unique and sits beside the target, since File.Replace and File.Move
            // need the same volume.
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // Writes UTF-8 without a byte order mark.
                File.WriteAllText(temporary, text, new UTF8Encoding(false));
                // Replace swaps an existing file in one step, while Move covers the first write.
                // The finally removes the temp file only if something failed before the rename.
                if (File.Exists(path)) File.Replace(temporary, path, null);
                else File.Move(temporary, path);
            }
            finally
            { if (File.Exists(temporary)) File.Delete(temporary); }
        }

        /// <summary>Last reminder threshold shown (14, 7 or 1 days), keyed by mode and end date,
        /// so a new start-up does not repeat a reminder that was already shown.</summary>
        private sealed class ReminderState
        {
            public string Key { get; set; }
            public int Threshold { get; set; }
        }
    }

    /// <summary>Yearly price catalogue read from a small JSON file on the website. Prices are
    /// only shown when the file could be read and validated.</summary>
    public sealed class PriceCatalog
    {
        private static readonly System.Globalization.CultureInfo German = System.Globalization.CultureInfo.GetCultureInfo("de-DE");
        public int MaxHouseholds { get; private set; }
        public int VatBasisPoints { get; private set; }
        public bool VolumePricing { get; private set; }
        /// <summary>
        /// Covers households From through To, both inclusive, each at UnitGrossCents gross.
        /// </summary>
        public sealed class Band { public int From, To, UnitGrossCents; public string Label; }
        public System.Collections.Generic.IReadOnlyList<Band> Bands { get; private set; }

        public static PriceCatalog Parse(string json)
        {
            Newtonsoft.Json.Linq.JObject root;
            try
            {
                // Reject JSON deeper than eight levels and never resolve type names.
                root = JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(json,
                    new JsonSerializerSettings { MaxDepth = 8, TypeNameHandling = TypeNameHandling.None, DateParseHandling = DateParseHandling.None });
            }
            catch (JsonException) { throw new InvalidDataException("Der Preiskatalog ist ungültig."); }
            // The catalogue must state the currency EUR and the interval year.
            if (root == null || (string)root["currency"] != "EUR" || (string)root["interval"] != "year")
                throw new InvalidDataException("Der Preiskatalog ist ungültig.");
            // A missing schemaVersion means 1; a non-integer reads as -1 and fails below.
            int schema = root["schemaVersion"] == null ? 1 : Int(root["schemaVersion"]);
            bool volume = schema == 2 && (string)root["pricingModel"] == "volume";
            // Two shapes are accepted: schema 1 with no pricingModel (graduated bands), or schema
            // 2 with pricingModel "volume".
            if (!volume && (schema != 1 || root["pricingModel"] != null))
                throw new InvalidDataException("Das Preismodell wird nicht unterstützt.");
            // Missing or non-integer values become -1 and fail the range checks.
            int maxHouseholds = Int(root["maxHouseholds"]), vat = Int(root["vatBasisPoints"]);
            var bands = new System.Collections.Generic.List<Band>();
            int expectedFrom = 1;
            if (maxHouseholds < 1 || maxHouseholds > 10000 || vat < 0 || vat > 10000 ||
                !(root[volume ? "volumeBands" : "bands"] is Newtonsoft.Json.Linq.JArray array) || array.Count == 0)
                throw new InvalidDataException("Der Preiskatalog ist ungültig.");
            foreach (var item in array)
            {
                var band = new Band { From = Int(item["from"]), To = Int(item["to"]),
                    UnitGrossCents = Int(item["unitGrossCents"]), Label = (string)item["label"] ?? "" };
                // Bands must run without gap or overlap from household 1 upward, each priced above
                // 0 and at most 10,000,000 cents. Example: 1–3 then 4–10 passes, while 1–3 then
                // 5–10 fails because 4 is expected.
                if (band.From != expectedFrom || band.To < band.From || band.UnitGrossCents <= 0 || band.UnitGrossCents > 10000000)
                    throw new InvalidDataException("Der Preiskatalog ist ungültig.");
                bands.Add(band); expectedFrom = band.To + 1;
            }
            // The last band must end exactly at maxHouseholds.
            if (expectedFrom - 1 != maxHouseholds) throw new InvalidDataException("Der Preiskatalog ist ungültig.");
            return new PriceCatalog { MaxHouseholds = maxHouseholds, VatBasisPoints = vat, Bands = bands, VolumePricing = volume };
        }

        /// <summary>Integer value of a JSON token, or -1 when it is missing or not an integer.</summary>
        private static int Int(Newtonsoft.Json.Linq.JToken token)
        {
            // Floats, strings and nulls all give -1, the value every caller treats as invalid.
            if (token == null || token.Type != Newtonsoft.Json.Linq.JTokenType.Integer) return -1;
            return (int)token;
        }

        /// <summary>Gross price preview for `households` households.</summary>
        public long GrossCents(int households)
        {
            // Counts outside 1 to MaxHouseholds throw, so callers such as Describe check the upper
            // bound first.
            if (households < 1 || households > MaxHouseholds) throw new ArgumentOutOfRangeException("households");
            long sum = 0;
            foreach (var band in Bands)
            {
                if (VolumePricing)
                {
                    if (households < band.From || households > band.To) continue;
                    // Volume pricing: the tier containing the count applies to every household.
                    return (long)households * band.UnitGrossCents;
                }
                // Graduated pricing charges each band only for households inside it. Example:
                // bands 1–3 at 1000 and 4–10 at 800, with 5 households, give 3×1000 + 2×800 =
                // 4600.
                int count = Math.Min(households, band.To) - band.From + 1;
                // The first band that starts past the count ends the loop; this relies on Parse
                // keeping bands ascending.
                if (count < 1) break;
                sum += (long)count * band.UnitGrossCents;
            }
            return sum;
        }

        /// <summary>
        /// Example: 123456 cents gives "1.234,56" with a non-breaking space before the euro sign,
        /// so the sign never wraps onto its own line.
        /// </summary>
        public static string Euro(long cents) { return ((decimal)cents / 100).ToString("N2", German) + "\u00A0€"; }
        public string Describe(int households)
        {
            if (households > MaxHouseholds)
                return "Mehr als " + MaxHouseholds + " Haushalte: Angebot auf Anfrage – bitte per E-Mail anfordern.";
            long gross = GrossCents(households);
            // The per-household price rounds half up. Example: 1001 cents for 2 gives (1001+1)/2 =
            // 501.
            return "Jahrespreis: " + Euro(gross) + " inkl. MwSt." + (households > 1 ? " · je Haushalt " + Euro((gross + households / 2) / households) : "");
        }

        /// <summary>Loads the catalogue from the website over HTTPS, with a short timeout
        /// and a 32 KB size limit.</summary>
        public static async System.Threading.Tasks.Task<PriceCatalog> LoadAsync(string shopUrl, System.Net.Http.HttpMessageHandler handler, System.Threading.CancellationToken cancellation)
        {
            Uri uri;
            // Only absolute https addresses are accepted.
            if (!Uri.TryCreate(shopUrl, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps)
                throw new InvalidOperationException("Die Adresse der Webseite muss mit https:// beginnen.");
            // Without an injected handler, redirects are off, and only that self-made handler is
            // disposed with the client. The timeout is 8 seconds.
            using (var client = new System.Net.Http.HttpClient(handler ?? new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false }, handler == null) { Timeout = TimeSpan.FromSeconds(8) })
            using (var response = await client.GetAsync(new Uri(uri, "assets/preiskatalog.json"), System.Net.Http.HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode) throw new InvalidDataException("Der Preiskatalog ist nicht erreichbar.");
                // A missing Content-Length gives a false comparison; the stream check below still
                // enforces the cap.
                if (response.Content.Headers.ContentLength > 32 * 1024) throw new InvalidDataException("Der Preiskatalog ist zu groß.");
                using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var output = new MemoryStream())
                {
                    var buffer = new byte[4096];
                    int read;
                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length, cancellation).ConfigureAwait(false)) > 0)
                    {
                        // Checked before writing, so the buffer never holds more than 32,768
                        // bytes.
                        if (output.Length + read > 32 * 1024) throw new InvalidDataException("Der Preiskatalog ist zu groß.");
                        output.Write(buffer, 0, read);
                    }
                    // A leading byte order mark is dropped before parsing.
                    return Parse(System.Text.Encoding.UTF8.GetString(output.ToArray()).TrimStart('\uFEFF'));
                }
            }
        }
    }

    /// <summary>One place that keeps a copy of the signed trial record; null or empty when never written.</summary>
    public interface ITrialStore
    {
        string Read();
        void Write(string value);
    }

    public sealed class FileTrialStore : ITrialStore
    {
        private readonly string _path;
        public FileTrialStore(string path) { _path = path; }
        public string Read() { return File.Exists(_path) ? LicenseProtocol.ReadFile(_path) : null; }
        /// <summary>
        /// Creates the parent folder first, because the store may point outside the license
        /// directory.
        /// </summary>
        public void Write(string value) { Directory.CreateDirectory(Path.GetDirectoryName(_path)); LicenseService.WriteAtomic(_path, value); }
    }

    /// <summary>Keeps a copy of the trial record in the current user's registry.</summary>
    public sealed class RegistryTrialStore : ITrialStore
    {
        private const string KeyPath = @"Software\RM-Collection\Haushaltsplan";
        private const string ValueName = "Pruefwert";

        public string Read()
        {
            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(KeyPath))
            {
                // Null when the key is missing or the value is not a string.
                return key != null ? key.GetValue(ValueName) as string : null;
            }
        }

        public void Write(string value)
        {
            // CreateSubKey opens the key or creates it, so the first write works too.
            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(KeyPath))
                key.SetValue(ValueName, value, Microsoft.Win32.RegistryValueKind.String);
        }
    }
}
