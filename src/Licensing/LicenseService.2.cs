/*
 * Ties a license to one machine and keeps its state. The constructor derives a stable installation
 * ID, then Reload reads the stored license file and hands it, with that ID and an embedded RSA
 * public key, to LicenseProtocol.Verify. Import checks a chosen file the same way before copying
 * it into the license folder with WriteAtomic. ProfileLimit and Status both read Current, so they
 * change only after the constructor, Reload or Import has run.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace BelbeZa.Haushaltsplan.Licensing
{
    public sealed class LicenseService
    {
        private readonly string _directory;
        public string InstallationId { get; }
        public string LicensePath { get { return Path.Combine(_directory, "Haushaltsplan.rmc-license"); } }
        public LicenseData Current { get; private set; }
        public string Error { get; private set; }
        /// <summary>
        /// With no license the limit is one profile. A MaxProfiles of 0 means no limit and becomes
        /// int.MaxValue, while a value of 3 gives 3.
        /// </summary>
        public int ProfileLimit { get { return Current == null ? 1 : (Current.MaxProfiles == 0 ? int.MaxValue : Current.MaxProfiles); } }
        public string Status { get { return Current == null ? "Kostenlos · 1 Profil" : (Current.MaxProfiles == 0 ? "Freigeschaltet · beliebig viele Profile" : "Freigeschaltet · " + Current.MaxProfiles + " Profile"); } }
        public LicenseService()
        {
            // Creates the per-user license folder up front, because both the fallback ID file and
            // the license file are written there.
            _directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelbeZa", "Haushaltsplan", "Lizenz");
            Directory.CreateDirectory(_directory);
            string source = null;
            try
            {
                // Reads the machine GUID through the 64-bit registry view; a denied read is
                // swallowed and leaves source null instead of failing.
                using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey cryptography = machine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")) source = cryptography == null ? null : cryptography.GetValue("MachineGuid") as string;
            }
            catch (System.Security.SecurityException) { }
            catch (UnauthorizedAccessException) { }
            // Without a machine GUID, a random GUID is written once to a file and reused, so the
            // ID stays the same across runs; unparsable file content throws.
            if (string.IsNullOrWhiteSpace(source))
            {
                string fallback = Path.Combine(_directory, "Installation.id");
                if (!File.Exists(fallback)) WriteAtomic(fallback, Guid.NewGuid().ToString("D"));
                source = LicenseProtocol.ReadFile(fallback).Trim();
                if (!Guid.TryParse(source, out Guid _)) throw new InvalidDataException("Die gespeicherte Installationskennung ist ungültig.");
            }
            // Trimming and uppercasing make differently cased GUIDs hash alike, and the prefixed
            // SHA-256 digest becomes 64 uppercase hex characters without dashes.
            using (SHA256 sha = SHA256.Create()) InstallationId = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("BelbeZa.Haushaltsplan|" + source.Trim().ToUpperInvariant()))).Replace("-", "");
            Reload();
        }
        public void Reload()
        {
            // Clearing first means a missing or rejected file falls back to the free state. The
            // listed exception types set Error, and any other exception propagates.
            Current = null; Error = null;
            if (!File.Exists(LicensePath)) return;
            try { Current = LicenseProtocol.Verify(LicenseProtocol.ReadFile(LicensePath), InstallationId, "<RSAKeyValue><Modulus>zXrDB/znDwD/y7dckfLXqxeU5SJlER/a0RQK21DuPTp3taocxlopiumkp4o3YcbMMAYtkqDtJlLXDJ7D1CX5Y6To/KkmT83yo8c5HaDxAA2qnrEg4Xo3bLJlubTBMD62yVsPUpbWaJep7my+/Jfx588Rx/p8g00XJT53wyhAqfpJ2Yx55jJUIHBIq+dRU3s5PrFhx4f3bSDbqdujUfbSVUxqoPFz/cztrX/mpFADc9a7j25A3ghNVysqkFW/rvplwHLhoUg2A2p+MlB+ZWjVkpxzbX+DF9M98X790rXOwZCA0aqbjxQpa86KOCfWgKUmkgawkPaOe9PzyzxsMAVGYupNu5ex9zP2L0ekIliY5pLHFTQTQh2lDeTHiL2Pak2SBburjLB/iBKmigTpv3CQWZsN6OV6TFps7UGO8NkNrIlpDb9wLoXdKzpkP81lD3tk4WpIewEqu9QGRV4/haY/exrKhMTkO7C8nwgWJ0lt1WqPnCV8cMas/Wt/OJpqVIvx</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>"); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is Newtonsoft.Json.JsonException || ex is CryptographicException || ex is ArgumentException || ex is FormatException) { Error = ex.Message; }
        }
        public void Import(string source)
        {
            // Verification runs before the write, so a rejected file throws and leaves both the
            // stored license and Current unchanged.
            string text = LicenseProtocol.ReadFile(source);
            var parsed = LicenseProtocol.Verify(text, InstallationId, "<RSAKeyValue><Modulus>zXrDB/znDwD/y7dckfLXqxeU5SJlER/a0RQK21DuPTp3taocxlopiumkp4o3YcbMMAYtkqDtJlLXDJ7D1CX5Y6To/KkmT83yo8c5HaDxAA2qnrEg4Xo3bLJlubTBMD62yVsPUpbWaJep7my+/Jfx588Rx/p8g00XJT53wyhAqfpJ2Yx55jJUIHBIq+dRU3s5PrFhx4f3bSDbqdujUfbSVUxqoPFz/cztrX/mpFADc9a7j25A3ghNVysqkFW/rvplwHLhoUg2A2p+MlB+ZWjVkpxzbX+DF9M98X790rXOwZCA0aqbjxQpa86KOCfWgKUmkgawkPaOe9PzyzxsMAVGYupNu5ex9zP2L0ekIliY5pLHFTQTQh2lDeTHiL2Pak2SBburjLB/iBKmigTpv3CQWZsN6OV6TFps7UGO8NkNrIlpDb9wLoXdKzpkP81lD3tk4WpIewEqu9QGRV4/haY/exrKhMTkO7C8nwgWJ0lt1WqPnCV8cMas/Wt/OJpqVIvx</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");
            WriteAtomic(LicensePath, text);
            Current = parsed; Error = null;
        }
        public ActivationRequest Request(string customer) { return new ActivationRequest { InstallationId = InstallationId, Customer = (customer ?? "").Trim() }; }
        public static void WriteAtomic(string path, string text)
        {
            // The random temp name sits beside the target so Replace or Move stays within one
            // folder, and the finally block removes it if either step failed.
            string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(tmp, text, new UTF8Encoding(false));
                if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
            }
            finally { if (File.Exists(tmp)) File.Delete(tmp); }
        }
    }
}
