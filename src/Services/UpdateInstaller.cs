/*
 * Hands a downloaded setup to a PowerShell helper that is embedded in the assembly. StartAsync
 * first checks the setup's SHA-256, the backup file and the version text. It then unpacks the
 * script and a JSON job file into a new folder beside the installer. The script runs twice: once
 * with -VerifyOnly, which must exit with code 0 within 60 seconds, and then for real. The method
 * returns once the helper creates the ready file named in the job, and it leaves the helper
 * running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
namespace BelbeZa.Haushaltsplan.Services;
/// <summary>Prüft das heruntergeladene Setup, startet den Updatehelfer und wartet, bis dieser bereit ist.</summary>
public static class UpdateInstaller
{
 public static async Task StartAsync(string installer,string hash,string version,string backup)
 {
  UpdateService.Verify(installer,hash);
  if(!File.Exists(backup))throw new IOException("Die Sicherung vor dem Update fehlt. Installation abgebrochen.");
  // The parsed value is discarded; this only makes a malformed version throw before any folder or
  // file is written.
  _=Version.Parse(version);
  // A new GUID folder for each call keeps the files of repeated attempts apart.
  var folder=Path.Combine(Path.GetDirectoryName(Path.GetFullPath(installer))!,"Install_"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(folder);
  var script=Path.Combine(folder,"UpdateInstall.ps1");var job=Path.Combine(folder,"job.json");var ready=Path.Combine(folder,"ready");
  using(var s=typeof(UpdateInstaller).Assembly.GetManifestResourceStream("BelbeZa.UpdateInstall.ps1"))
  {
  if(s==null)throw new InvalidOperationException("Der Updatehelfer fehlt in der Anwendung.");
  using(var f=File.Create(script))s.CopyTo(f);
  }
  // UTF8Encoding(false) writes no byte-order mark. The job passes this process's id along with the
  // full paths of the installer, the backup and the ready file.
  File.WriteAllText(job,JsonConvert.SerializeObject(new{ParentId=Process.GetCurrentProcess().Id,Installer=Path.GetFullPath(installer),Exe=Assembly.GetExecutingAssembly().Location,ExpectedHash=hash,ExpectedVersion=version,BackupFile=Path.GetFullPath(backup),ReadyFile=ready}),new System.Text.UTF8Encoding(false));
  using(var check=Process.Start(StartInfo(script,job,true)!)!)
  {
   // The error stream is read while the process runs, so a full pipe buffer cannot block the
   // process before it exits.
   var errorTask=check.StandardError.ReadToEndAsync();
   var exited=Task.Run(()=>check.WaitForExit());
   if(await Task.WhenAny(exited,Task.Delay(TimeSpan.FromSeconds(60)))!=exited){check.Kill();throw new TimeoutException("Die Prüfung der Herausgebersignatur hat zu lange gedauert.");}
   var errors=await errorTask;if(check.ExitCode!=0)throw new InvalidOperationException("Installation blockiert: "+errors.Trim());
  }
  using(var helper=Process.Start(StartInfo(script,job,false)!)!)
  {
   var timer=Stopwatch.StartNew();
   // Polls every 100 ms. If the helper exits before it writes the ready file, or 60 seconds pass,
   // the call throws.
   while(!File.Exists(ready))
   {
    if(helper.HasExited)throw new InvalidOperationException("Der Updatehelfer konnte nicht gestartet werden. Protokoll: "+folder);
    if(timer.Elapsed>TimeSpan.FromSeconds(60)){helper.Kill();throw new TimeoutException("Der Updatehelfer ist nicht bereit. Die Anwendung bleibt geöffnet.");}
    await Task.Delay(100);
   }
  }
 }
 /// <summary>
 /// Standard error is redirected only for the verify run. The second run has no redirected streams.
 /// </summary>
 private static ProcessStartInfo StartInfo(string script,string job,bool verifyOnly)=>new ProcessStartInfo{FileName=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),@"WindowsPowerShell\v1.0\powershell.exe"),Arguments=$"-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"{script}\" -JobFile \"{job}\"{(verifyOnly?" -VerifyOnly":"")}",UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden,RedirectStandardError=verifyOnly};
}
