/*
 * Restores and saves a window's position, size and maximized state in INI settings. The section
 * name joins a per-machine hash with the window name. Attach applies the stored values at once and
 * hooks Closing to write them back. Holding Ctrl while Attach runs clears the stored keys and
 * skips restoring.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;

namespace BelbeZa.Haushaltsplan.Services;
/// <summary>Speichert Fensterposition lokal je Rechner und Windows-Version.</summary>
public static class WindowStateService
{
 private static string MachineKey()
 {
  // Falls back to the machine name when the MachineGuid value is missing or the registry read
  // fails.
  var raw=Environment.MachineName;
  try{using var key=Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");raw=key?.GetValue("MachineGuid")?.ToString()??raw;}catch{}
  // The key is the first 16 hex digits of a SHA-256 of the id plus the OS version string, so an OS
  // version change leads to a new section.
  using var sha=SHA256.Create();return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(raw+Environment.OSVersion.VersionString))).Replace("-","").Substring(0,16);
 }
 public static void Attach(Window window,string name)
 {
  var section="Window_"+MachineKey()+"_"+name;
  bool reset=(Keyboard.Modifiers&ModifierKeys.Control)!=0;
  if(reset)foreach(var key in new[]{"Left","Top","Width","Height","Maximized"})App.Settings.Ini.Write(section,key,null);
  if(!reset&&Read(section,"Left",out var left)&&Read(section,"Top",out var top)&&Read(section,"Width",out var width)&&Read(section,"Height",out var height))
  {
   var bounds=new Rect(SystemParameters.VirtualScreenLeft,SystemParameters.VirtualScreenTop,SystemParameters.VirtualScreenWidth,SystemParameters.VirtualScreenHeight);
   // Clamps the size to the virtual screen and to the window's minimum. For example, a saved width
   // of 3000 on a 1920-wide virtual screen becomes 1920.
   width=Math.Max(window.MinWidth,Math.Min(width,bounds.Width));height=Math.Max(window.MinHeight,Math.Min(height,bounds.Height));
   // The bounds are applied only if the point 50 right of and 25 below the saved top-left corner
   // lies on the virtual screen; otherwise the default startup location stays.
   if(bounds.Contains(new Point(left+50,top+25))){window.WindowStartupLocation=WindowStartupLocation.Manual;window.Left=left;window.Top=top;window.Width=width;window.Height=height;}
  }
  // Maximized is applied even when no usable bounds were stored.
  if(!reset&&App.Settings.Ini.ReadInt(section,"Maximized",0)==1)window.WindowState=WindowState.Maximized;
  // RestoreBounds keeps the normal size while maximized; it is read while closing, because after
  // Closed it is empty. Empty bounds are not saved.
  window.Closing+=(_,__)=>{try{var b=window.RestoreBounds;if(b.IsEmpty)return;Write(section,"Left",b.Left);Write(section,"Top",b.Top);Write(section,"Width",b.Width);Write(section,"Height",b.Height);App.Settings.Ini.Write(section,"Maximized",window.WindowState==WindowState.Maximized?"1":"0");}catch(Exception ex){Log.Error("Fensterposition",ex);}};
 }
 /// <summary>
 /// NaN and infinity are rejected, so entries such as "NaN" count as missing.
 /// </summary>
 private static bool Read(string section,string key,out double value)=>double.TryParse(App.Settings.Ini.Read(section,key,""),NumberStyles.Float,CultureInfo.InvariantCulture,out value)&&!double.IsNaN(value)&&!double.IsInfinity(value);
 private static void Write(string section,string key,double value)=>App.Settings.Ini.Write(section,key,value.ToString(CultureInfo.InvariantCulture));
}
