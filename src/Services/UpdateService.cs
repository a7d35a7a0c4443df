/*
 * Fetches a JSON update manifest over HTTPS and decides whether its version is newer than the
 * running assembly. If so, it can download the setup it names. Every request goes through
 * GetAsync, which follows redirects by hand so that each hop is checked for HTTPS again. The
 * manifest is limited to 1 MB and 20 seconds, the download to 512 MB and 10 minutes. Verify
 * compares a file's SHA-256 with the expected hex value; DownloadAsync calls it, and so does
 * UpdateInstaller.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
namespace BelbeZa.Haushaltsplan.Services;

public static class UpdateService
{
 /// <summary>
 /// Automatic redirects are off so GetAsync sees every hop. The infinite timeout leaves time limits
 /// to the callers' cancellation tokens.
 /// </summary>
 private static readonly HttpClient Client=new HttpClient(new HttpClientHandler{AllowAutoRedirect=false}){Timeout=Timeout.InfiniteTimeSpan};
 public static Uri RequireHttps(string value){if(!Uri.TryCreate(value,UriKind.Absolute,out var u)||u.Scheme!=Uri.UriSchemeHttps||!string.IsNullOrEmpty(u.UserInfo))throw new InvalidOperationException("Update-Adressen müssen HTTPS verwenden und dürfen keine Zugangsdaten enthalten.");return u;}
 private static async Task<HttpResponseMessage> GetAsync(Uri uri,CancellationToken cancellation)
 {
  // At most six requests are sent: the first one plus five redirects. A sixth redirect ends the
  // loop and throws.
  for(var redirect=0;redirect<6;redirect++)
  {
   RequireHttps(uri.AbsoluteUri);
   using var request=new HttpRequestMessage(HttpMethod.Get,uri);request.Headers.UserAgent.ParseAdd("BelbeZaHaushaltsplan/2.3");
   // ResponseHeadersRead returns as soon as the headers arrive, so callers can stream the body
   // with their own limits.
   var response=await Client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,cancellation).ConfigureAwait(false);
   if((int)response.StatusCode is 301 or 302 or 303 or 307 or 308)
   {
    // A relative Location is resolved against the current address. Each redirect response is
    // disposed before the next request.
    var location=response.Headers.Location;response.Dispose();if(location==null)throw new IOException("Ungültige Update-Weiterleitung.");uri=location.IsAbsoluteUri?location:new Uri(uri,location);continue;
   }
   // On success the caller owns the response and must dispose it; on a failure status it is
   // disposed here.
   try{response.EnsureSuccessStatusCode();return response;}catch{response.Dispose();throw;}
  }
  throw new IOException("Zu viele Weiterleitungen beim Update.");
 }
 public static async Task<UpdateInfo> CheckAsync(string manifestUrl)
 {
  if(string.IsNullOrWhiteSpace(manifestUrl))return new UpdateInfo{Message="Updateprüfung deaktiviert. In den Einstellungen kann die Adresse eines eigenen Update-Manifests hinterlegt werden."};
  using var cts=new CancellationTokenSource(TimeSpan.FromSeconds(20));
  using var response=await GetAsync(RequireHttps(manifestUrl),cts.Token).ConfigureAwait(false);
  using var stream=await response.Content.ReadAsStreamAsync().ConfigureAwait(false);using var data=new MemoryStream();var buffer=new byte[8192];int n;
  // The size is checked before each write, so exactly 1048576 bytes pass and one more byte throws.
  while((n=await stream.ReadAsync(buffer,0,buffer.Length,cts.Token).ConfigureAwait(false))>0){if(data.Length+n>1048576)throw new IOException("Update-Manifest ist zu groß.");data.Write(buffer,0,n);}
  return ParseManifest(Encoding.UTF8.GetString(data.ToArray()),System.Reflection.Assembly.GetExecutingAssembly().GetName().Version!);
 }
 public static UpdateInfo ParseManifest(string json,Version local)
 {
  // A leading byte-order mark is stripped. A body of "null" or an unparseable Version raises
  // InvalidDataException.
  var info=JsonConvert.DeserializeObject<UpdateInfo>(json.TrimStart('\uFEFF'))!;if(info==null||!Version.TryParse(info.Version,out var remote))throw new InvalidDataException("Ungültige Versionsangabe im Update-Manifest.");
  // Normalize turns missing parts into 0: "2.3" parses with Build and Revision at -1 and becomes
  // 2.3.0.0. Without it, 2.3 would compare lower than 2.3.0.0.
  info.Available=Normalize(remote)>Normalize(local);
  // A download address and a 64-digit hex hash are required only when a newer version is offered.
  if(info.Available){RequireHttps(info.DownloadUrl);if(!Regex.IsMatch(info.Sha256??"","\\A[0-9a-fA-F]{64}\\z"))throw new InvalidDataException("Im Update-Manifest fehlt ein gültiger SHA-256-Prüfwert.");info.Message="Version "+info.Version+" ist verfügbar. Installiert: "+local;}else info.Message="Die installierte Version "+local+" ist aktuell (Server: "+info.Version+").";return info;
 }
 private static Version Normalize(Version value)=>new Version(value.Major,value.Minor,Math.Max(0,value.Build),Math.Max(0,value.Revision));
 public static async Task<string> DownloadAsync(UpdateInfo info,IProgress<double> progress,CancellationToken cancel)
 {
  var folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"BelbeZa","Haushaltsplan","Updates");Directory.CreateDirectory(folder);
  // The random name avoids collisions. Data goes to the ".partial" file until the hash matches.
  var path=Path.Combine(folder,"Setup_"+Guid.NewGuid().ToString("N")+".exe");var temp=path+".partial";
  // The linked source cancels on either the caller's token or the 10-minute limit.
  using var timeout=CancellationTokenSource.CreateLinkedTokenSource(cancel);timeout.CancelAfter(TimeSpan.FromMinutes(10));
  try
  {
   using var response=await GetAsync(RequireHttps(info.DownloadUrl),timeout.Token).ConfigureAwait(false);
   using(var input=await response.Content.ReadAsStreamAsync().ConfigureAwait(false))using(var output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None,81920,true))
   {
    var length=response.Content.Headers.ContentLength;long total=0;var buffer=new byte[81920];int n;
    // 536870912 bytes is 512 MB. The declared length is checked up front, and the running total
    // below also covers a missing header.
    if(length>536870912)throw new IOException("Das Update überschreitet 512 MB.");
    // Progress is a percentage. For example, 40 MB read of 80 MB reports 50; without a declared
    // length it reports 0.
    while((n=await input.ReadAsync(buffer,0,buffer.Length,timeout.Token).ConfigureAwait(false))>0){total+=n;if(total>536870912)throw new IOException("Das Update überschreitet 512 MB.");await output.WriteAsync(buffer,0,n,timeout.Token).ConfigureAwait(false);progress?.Report(length>0?(double)total/length.Value*100:0);}
   }
   // The file is renamed only after the hash matches. The finally block then finds no partial
   // file, and on any failure it deletes the partial one.
   timeout.Token.ThrowIfCancellationRequested();Verify(temp,info.Sha256);File.Move(temp,path);return path;
  }
  finally{if(File.Exists(temp))File.Delete(temp);}
 }
 /// <summary>
 /// BitConverter gives uppercase hex, and OrdinalIgnoreCase lets the expected hash use either case.
 /// </summary>
 public static void Verify(string path,string expected){using var stream=File.OpenRead(path);using var sha=SHA256.Create();var hash=BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","");if(!string.Equals(hash,expected,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Die SHA-256-Prüfung ist fehlgeschlagen. Die Installation wurde blockiert.");}
}
