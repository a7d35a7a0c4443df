/*
 * Saves and restores a window's position, size and maximized state in INI sections keyed by a
 * machine fingerprint plus the window name. Attach reads the stored values straight away and
 * registers a Closing handler that writes them back. Holding Ctrl while Attach runs clears the
 * section. Numbers are stored in invariant culture and must be finite to be used.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;

namespace BelbeZa.Haushaltsplan.Services;

/// <summary>Stellt maschinengetrennte Fenstergeometrie in der INI-Datei wieder her.</summary>
public static class WindowStateService
{
    private static string MachineKey()
    {
        // The machine name is the fallback when the registry value is missing or cannot be read.
        string id = Environment.MachineName;
        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            id = key?.GetValue("MachineGuid")?.ToString() ?? id;
        }
        catch { }
        using SHA256 sha = SHA256.Create();
        // The Windows MachineGuid plus the OS version string are hashed, and the first 16 hex
        // digits are kept. A different OS version string therefore starts a new section.
        return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(id + Environment.OSVersion.VersionString))).Replace("-", "").Substring(0, 16);
    }

    public static void Attach(Window window, string name)
    {
        string section = "Window_" + MachineKey() + "_" + name;
        bool reset = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        // With Ctrl held, nothing is read, so the window opens at its default placement and size.
        if (reset)
            foreach (string key in new[] { "Left", "Top", "Width", "Height", "Maximized" }) App.Settings.Ini.Write(section, key, null);
        if (!reset)
        {
            // All four values must parse, and otherwise the stored geometry is ignored.
            if (Read(section, "Left", out double left) && Read(section, "Top", out double top) && Read(section, "Width", out double width) && Read(section, "Height", out double height))
            {
                Rect screen = new(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop, SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
                // The size is clamped between the window minimum and the virtual-screen size.
                width = Math.Max(window.MinWidth, Math.Min(width, screen.Width));
                height = Math.Max(window.MinHeight, Math.Min(height, screen.Height));
                // Position and size are applied only if a point just inside the stored top-left
                // corner lies on the virtual screen. Otherwise the window keeps its default
                // placement.
                if (screen.Contains(new Point(left + 50, top + 25)))
                {
                    window.WindowStartupLocation = WindowStartupLocation.Manual;
                    window.Left = left; window.Top = top; window.Width = width; window.Height = height;
                }
            }
            // The maximized flag is applied even when the stored geometry was skipped.
            if (App.Settings.Ini.ReadInt(section, "Maximized", 0) == 1) window.WindowState = WindowState.Maximized;
        }
        window.Closing += (_, _) =>
        {
            try
            {
                // RestoreBounds gives the normal-state rectangle even while the window is
                // maximized, so closing a maximized window keeps its restored size.
                Rect bounds = window.RestoreBounds;
                if (bounds.IsEmpty) return;
                Write(section, "Left", bounds.Left); Write(section, "Top", bounds.Top); Write(section, "Width", bounds.Width); Write(section, "Height", bounds.Height);
                App.Settings.Ini.Write(section, "Maximized", window.WindowState == WindowState.Maximized ? "1" : "0");
            }
            catch (Exception ex) { Log.Error("Fensterposition", ex); }
        };
    }

    /// <summary>
    /// NaN and infinity count as missing, so such values are never applied.
    /// </summary>
    private static bool Read(string section, string key, out double value) =>
        double.TryParse(App.Settings.Ini.Read(section, key, ""), NumberStyles.Float, CultureInfo.InvariantCulture, out value) &&
        !double.IsNaN(value) && !double.IsInfinity(value);

    private static void Write(string section, string key, double value) =>
        App.Settings.Ini.Write(section, key, value.ToString(CultureInfo.InvariantCulture));
}
