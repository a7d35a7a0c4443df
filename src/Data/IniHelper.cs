/*
 * Reads and writes settings in one INI file through the Windows kernel32 profile functions. The
 * path is fixed when the object is built. Read and ReadInt only query, while Write first makes
 * sure the folder and file exist and throws if the write call fails.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace BelbeZa.Haushaltsplan.Data
{
    public sealed class IniHelper
    {
        public string FilePath { get; }

        public IniHelper(string path)
        {
            // A full path keeps the profile functions from looking up a bare file name in the
            // Windows directory.
            FilePath = Path.GetFullPath(path);
        }

        public string Read(string section, string key, string fallback = "")
        {
            var buffer = new StringBuilder(8192);
            // Values longer than the buffer come back cut short, and a missing key yields the
            // fallback.
            GetPrivateProfileString(section, key, fallback, buffer, buffer.Capacity, FilePath);
            return buffer.ToString();
        }

        public int ReadInt(string section, string key, int fallback)
        {
            var text = Read(section, key, "");
            // Missing or non-numeric text, such as "12a", gives the fallback.
            return int.TryParse(text, out var value) ? value : fallback;
        }

        public void Write(string section, string key, string value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            // A new file is written as UTF-16 so later profile writes keep Unicode text.
            if(!File.Exists(FilePath)) File.WriteAllText(FilePath, "; RM-Collection Haushaltsplan\r\n", Encoding.Unicode);
            if(!WritePrivateProfileString(section, key, value ?? "", FilePath))
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "Einstellung konnte nicht gespeichert werden.");
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetPrivateProfileString(string section, string key, string fallback, StringBuilder value, int size, string path);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError=true)]
        private static extern bool WritePrivateProfileString(string section, string key, string value, string path);
    }
}
