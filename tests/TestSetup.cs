using System.Runtime.CompilerServices;
using PdfSharp.Fonts;

namespace BelbeZa.Haushaltsplan.Tests
{
    /// <summary>Points the user's folders at a temporary one for the whole run and registers the font stand-in.</summary>
    internal static class TestSetup
    {
        public static readonly string Home = Path.Combine(Path.GetTempPath(), "Haushaltsplan.Tests." + Guid.NewGuid().ToString("N"));

        [ModuleInitializer]
        internal static void Initialize()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "data"));
            GlobalFontSettings.FontResolver = new Stubs.ArialFontResolver();
            AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Home, true); } catch (IOException) { } };
        }

        /// <summary>A new empty folder below the run's temporary one.</summary>
        public static string Folder()
        {
            var path = Path.Combine(Home, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
