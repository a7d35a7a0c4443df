/*
 * Keeps a 90-day trial that holds up when single copies of its record are deleted or edited. The
 * constructor reads a signed start/last-seen record from each store, merges the valid ones and
 * writes the merged record back to all stores. Encode and TryDecode define the record and its hash
 * signature, and DefaultStores supplies three locations. After construction the values are fixed,
 * and IsActive and DaysLeft only compare a given time with them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace BelbeZa.Haushaltsplan.Licensing
{
    // Die Testphase dauert 90 Tage. Derselbe signierte Stand steht an mehreren
    // Stellen (Registry, Datei, Programmdaten); der früheste Beginn und der
    // jüngste Stand werden gewertet.
    public sealed class TrialService
    {
        public const int Days = 90;
        public const int Households = 50;

        private const string Salt = "TRIAL-SIGNATURE-SALT";

        public DateTime StartUtc { get; }
        public DateTime LastSeenUtc { get; }
        /// <summary>
        /// The end is exactly 90 days after start, and IsActive already turns false at that instant
        /// because it uses a strict comparison.
        /// </summary>
        public DateTime EndUtc { get { return StartUtc.AddDays(Days); } }
        public bool Tampered { get; }
        public bool ClockRollback { get; }

        public TrialService(string installationId, IEnumerable<ITrialStore> stores,
            DateTime nowUtc)
        {
            // The list is built once so the same store instances are read here and written below;
            // DefaultStores is a lazy iterator and would build new stores on every pass.
            List<ITrialStore> storeList = stores.ToList();
            List<Tuple<DateTime, DateTime>> marks = new List<Tuple<DateTime, DateTime>>();
            bool foreign = false;
            foreach (ITrialStore store in storeList)
            {
                string text;
                try { text = store.Read(); }
                catch (Exception ex) when (IsStorageError(ex))
                {
                    continue;
                }
                // Empty or whitespace-only content counts as no record, not as a foreign one.
                if (string.IsNullOrWhiteSpace(text)) continue;
                DateTime s, l;
                if (TryDecode(installationId, text, out s, out l))
                    marks.Add(Tuple.Create(s, l));
                else
                    foreign = true;
            }

            // Der FRÜHESTE Eintrag gewinnt.
            DateTime start = marks.Count == 0 ? nowUtc : marks.Min(f => f.Item1);

            // Ein fremder (nicht gültig signierter) Eintrag setzt die Testphase
            // auf abgelaufen.
            if (foreign && start > nowUtc.AddDays(-(Days + 1))) start = nowUtc.AddDays(-(Days + 1));

            // With no valid record, the trial starts now. In the foreign case, with now at 1 June,
            // start moves back 91 days to 2 March, so the end of 31 May has already passed.
            DateTime last = marks.Count == 0 ? nowUtc : marks.Max(f => f.Item2);
            if (last < start) last = start;
            Tampered = foreign;
            // A rollback means now lies more than one day before the latest record. Last seen at
            // 10 March 12:00 with now at 9 March 11:00 is flagged.
            ClockRollback = nowUtc < last.AddDays(-1);
            // Last seen only moves forward, and not while a rollback is flagged.
            if (!ClockRollback && nowUtc > last) last = nowUtc;
            StartUtc = start;
            LastSeenUtc = last;

            // Every store gets the merged record, which replaces foreign, empty or older copies. A
            // failed write to one store does not stop the others.
            string text2 = Encode(installationId, start, last);
            foreach (ITrialStore store in storeList)
                try { store.Write(text2); }
                catch (Exception ex) when (IsStorageError(ex)) { }
        }

        public static IEnumerable<ITrialStore> DefaultStores(string installationId,
            string licenseDirectory)
        {
            // Der Dateiname im Programmdaten-Ordner kommt aus der Installationskennung.
            string localName;
            // The first 16 uppercase hex characters of the hash give each installation its own
            // file name.
            using (SHA256 sha = SHA256.Create())
                localName = Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(
                        "Testphase|" + installationId))).Substring(0, 16) + ".dat";
            yield return new RegistryTrialStore();
            yield return new FileTrialStore(Path.Combine(licenseDirectory, "Pruefung.dat"));
            yield return new FileTrialStore(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "BelbeZa", "Haushaltsplan", localName));
        }

        public bool IsActive(DateTime nowUtc)
        {
            return !ClockRollback && nowUtc < EndUtc;
        }

        public int DaysLeft(DateTime nowUtc)
        {
            // With 89.2 days remaining this returns 90, and with 0.1 days it returns 1.
            if (!IsActive(nowUtc)) return 0;
            // Die Laufzeit rundet NACH OBEN.
            return (int)Math.Ceiling((EndUtc - nowUtc).TotalDays);
        }

        public static string Encode(string installationId, DateTime startUtc,
            DateTime lastSeenUtc)
        {
            // The fields are version "2", start ticks and last-seen ticks, joined by "|", with the
            // signature as a fourth field.
            string body = "2|" + startUtc.Ticks.ToString(
                CultureInfo.InvariantCulture) + "|" + lastSeenUtc.Ticks.ToString(
                CultureInfo.InvariantCulture);
            return body + "|" + Signature(installationId, body);
        }

        public static bool TryDecode(string installationId, string text,
            out DateTime startUtc, out DateTime lastSeenUtc)
        {
            startUtc = lastSeenUtc = default(DateTime);
            // Null fails the field count, and NumberStyles.None accepts only plain digits without
            // a sign or spaces.
            string[] p = (text ?? "").Trim().Split('|');
            long startTicks, lastTicks;
            // The signature is recomputed over the received fields and compared ordinally, so it
            // must be the uppercase hex that Encode writes.
            if (p.Length != 4 || p[0] != "2"
                || !long.TryParse(p[1], NumberStyles.None, CultureInfo.InvariantCulture, out startTicks)
                || !long.TryParse(p[2], NumberStyles.None, CultureInfo.InvariantCulture, out lastTicks)
                || !string.Equals(p[3], Signature(installationId, p[0] + "|" + p[1] + "|" + p[2]), StringComparison.Ordinal))
                return false;
            // Nur Stände innerhalb der zugelassenen Kalender-Grenzen.
            if (startTicks < Earliest.Ticks || lastTicks < startTicks
                || lastTicks > Latest.Ticks)
                return false;
            startUtc = new DateTime(startTicks, DateTimeKind.Utc);
            lastSeenUtc = new DateTime(lastTicks, DateTimeKind.Utc);
            return true;
        }

        private static string Signature(string installationId, string body)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(
                    Salt + "|" + installationId + "|" + body));
                return Hex(bytes).Substring(0, 32);
            }
        }

        private static bool IsStorageError(Exception ex)
        {
            return ex is IOException || ex is UnauthorizedAccessException
                || ex is SecurityException || ex is InvalidDataException
                || ex is DecoderFallbackException;
        }

        private static string Hex(byte[] bytes)
        {
            // BitConverter gives uppercase pairs separated by dashes, and removing the dashes
            // leaves plain hex.
            return BitConverter.ToString(bytes).Replace("-", "");
        }

        /// <summary>
        /// A record is accepted only if its start is no earlier than 2020 and its last-seen time is
        /// no later than 2200.
        /// </summary>
        private static readonly DateTime Earliest = new DateTime(
            2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private static readonly DateTime Latest = new DateTime(
            2200, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    }
}
