/*
 * Stores one CustomerRecord as JSON encrypted with DPAPI for the current Windows user, in a fixed
 * file under local application data. Load returns an empty record when the file is missing. It
 * refuses files over 128 KiB before decrypting and wipes the decrypted bytes after parsing. Save
 * encrypts to a uniquely named temporary file and then swaps it into place, so the target file is
 * only ever replaced as a whole.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BelbeZa.Haushaltsplan.Licensing
{
    public sealed class CustomerStore
    {
        private readonly string _path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RM-Collection", "Haushaltsplan", "Kundendaten", "PersoenlicheDaten.dpapi");

        public CustomerRecord Load()
        {
            if (!File.Exists(_path)) return new CustomerRecord();
            if (new FileInfo(_path).Length > 128 * 1024) throw new InvalidDataException("Die gespeicherten persönlichen Daten sind beschädigt.");
            var encrypted = File.ReadAllBytes(_path);
            // CurrentUser scope means only the same user account can decrypt the file; otherwise
            // Unprotect throws and Load fails.
            var json = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            try
            {
                var text = Encoding.UTF8.GetString(json);
                // JSON that deserializes to null, such as the literal null, is treated as
                // unreadable data.
                return JsonConvert.DeserializeObject<CustomerRecord>(text, new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None, MaxDepth = 12 }) ?? throw new InvalidDataException("Die persönlichen Daten konnten nicht gelesen werden.");
            }
            finally { Array.Clear(json, 0, json.Length); }
        }

        public void Save(CustomerRecord record)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            var json = Encoding.UTF8.GetBytes(LicenseProtocol.Json(record));
            // The temporary file sits next to the target, so Replace and Move stay on one volume.
            // The GUID keeps concurrent saves from sharing a file.
            var temporary = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                var encrypted = ProtectedData.Protect(json, null, DataProtectionScope.CurrentUser);
                File.WriteAllBytes(temporary, encrypted);
                // File.Replace needs an existing destination, so the first save uses Move instead.
                if (File.Exists(_path))
                    File.Replace(temporary, _path, null);
                else
                    File.Move(temporary, _path);
            }
            finally
            {
                Array.Clear(json, 0, json.Length);
                // After a successful swap the temporary file no longer exists. This cleanup only
                // matters when a step above failed.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }
    }
}
