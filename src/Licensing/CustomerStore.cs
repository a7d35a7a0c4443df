/*
 * Keeps one CustomerRecord per Windows user in a DPAPI-protected JSON file under local application
 * data. Load returns an empty record when there is no file, caps the file size, decrypts,
 * deserializes, and clears the decrypted bytes. Save serializes and encrypts to a uniquely named
 * temporary file, then swaps it in, so the old file stays whole until the new one is fully
 * written.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace BelbeZa.Haushaltsplan.Licensing
{
    /// <summary>
    /// Holds the contact details, the last chosen household count, and the state of an activation
    /// request that may still be open.
    /// </summary>
    public sealed class CustomerRecord
    {
        public CustomerData Details { get; set; } = new CustomerData();
        public int RequestedProfiles { get; set; } = 2;
        public ActivationRequest PendingRequest { get; set; }
        public string LastReceipt { get; set; }
        public string LastAcceptedUtc { get; set; }
    }

    public sealed class CustomerStore
    {
        /// <summary>
        /// The path is resolved per user, and only this class reads or writes it.
        /// </summary>
        private readonly string _path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BelbeZa", "Haushaltsplan", "Kundendaten", "PersoenlicheDaten.dpapi");

        public CustomerRecord Load()
        {
            if (!File.Exists(_path)) return new CustomerRecord();
            // Anything over 128 KiB is treated as corrupt before any bytes are read.
            if (new FileInfo(_path).Length > 128 * 1024) throw new InvalidDataException("Die gespeicherten persönlichen Daten sind beschädigt.");
            var protectedBytes = File.ReadAllBytes(_path);
            // CurrentUser scope: only the same Windows user can decrypt; for anyone else Unprotect
            // throws CryptographicException.
            var raw = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
            try
            {
                string json = Encoding.UTF8.GetString(raw);
                return JsonConvert.DeserializeObject<CustomerRecord>(json, new JsonSerializerSettings
                {
                    TypeNameHandling = TypeNameHandling.None,
                    MaxDepth = 12
                }) ?? throw new InvalidDataException("Die persönlichen Daten konnten nicht gelesen werden.");
            }
            finally { Array.Clear(raw, 0, raw.Length); }
        }

        public void Save(CustomerRecord record)
        {
            // The directory is created so that the first save works on a clean profile.
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            byte[] raw = Encoding.UTF8.GetBytes(LicenseProtocol.Json(record));
            // A unique temporary name keeps two saves at once from overwriting each other's
            // partial file.
            string temporary = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                var bytes = ProtectedData.Protect(raw, null, DataProtectionScope.CurrentUser);
                File.WriteAllBytes(temporary, bytes);
                // File.Replace swaps an existing file in one step; on the first save there is
                // nothing to replace, so Move is used instead.
                if (File.Exists(_path)) File.Replace(temporary, _path, null);
                else File.Move(temporary, _path);
            }
            finally
            {
                // The plaintext JSON is wiped. A temporary file left behind by a failed write or
                // replace is deleted.
                Array.Clear(raw, 0, raw.Length);
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }
    }
}
