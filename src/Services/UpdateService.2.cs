/*
 * Checks a version manifest over HTTPS, decides whether a newer release is due, downloads the
 * installer into a per-user folder and hands it to a helper script. CheckAsync fetches the
 * manifest text and passes it to Parse, which returns an UpdateInfo carrying Available, Message,
 * Version and an optional checksum. DownloadAsync accepts only an UpdateInfo with Available set,
 * and it stores the file's own hash when the manifest gave none. StartInstallerAsync needs that
 * hash, repeats the checks and launches the helper. Every request goes through GetAsync, which
 * follows redirects itself so that each hop is checked by RequireHttps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BelbeZa.Haushaltsplan.Services;

/// <summary>Prüft, lädt und startet Onlineupdates.</summary>
public static class UpdateService
{
    public const string DefaultVersionUrl = "https://www.updates.example/__interna/HPLAN/HPlanVersion.txt";
    public const string DefaultSetupUrl = "https://www.updates.example/__interna/HPLAN/HPlan-Setup.exe";
    /// <summary>
    /// Automatic redirects are turned off so that GetAsync can check every target itself. There is
    /// no client timeout, because each caller cancels through its own token: 20 seconds for the
    /// manifest and 10 minutes for the installer.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>Installierte Programmdatei, nicht Datenquelle bzw. Freigabe.</summary>
    public static string ExecutablePath => Assembly.GetEntryAssembly()!.Location;
    /// <summary>Dateiversion dieser EXE zur Prüfung gegen HPlanVersion.txt.</summary>
    public static Version CurrentFileVersion
    {
        get
        {
            // The version is built from the file version parts of the entry assembly, so it is the
            // number compared with the server's version in Parse.
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(ExecutablePath);
            return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
        }
    }

    /// <summary>
    /// Throws for null, relative or non-HTTPS input and for any URI with user info. For example, an
    /// http address throws, while an https address without credentials is returned as a parsed Uri.
    /// </summary>
    public static Uri RequireHttps(string? value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) || uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo))
            throw new InvalidOperationException("Update-Adressen müssen HTTPS verwenden und dürfen keine Zugangsdaten enthalten.");
        return uri;
    }

    private static async Task<HttpResponseMessage> GetAsync(Uri uri, CancellationToken cancellation)
    {
        // There are six attempts, the original request plus up to five followed redirects. If the
        // sixth response is still a redirect, the loop ends and the method throws.
        for (int redirect = 0; redirect < 6; redirect++)
        {
            // Every redirect target is checked again, so a hop to plain HTTP or to an address with
            // credentials aborts with InvalidOperationException.
            RequireHttps(uri.AbsoluteUri);
            using HttpRequestMessage request = new(HttpMethod.Get, uri);
            request.Headers.CacheControl = new() { NoCache = true, NoStore = true };
            request.Headers.UserAgent.ParseAdd("BelbeZaHaushaltsplan/2.2");
            // ResponseHeadersRead returns as soon as the headers arrive, and the caller then
            // streams the body. Once the response is returned, the caller owns it and must dispose
            // it.
            HttpResponseMessage response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.Moved || response.StatusCode == HttpStatusCode.Redirect
                || response.StatusCode == HttpStatusCode.SeeOther || response.StatusCode == HttpStatusCode.TemporaryRedirect
                || (int)response.StatusCode == 308)
            {
                Uri? location = response.Headers.Location;
                response.Dispose();
                if (location == null) throw new IOException("Ungültige Update-Weiterleitung.");
                // A relative Location is resolved against the address that was just requested.
                uri = location.IsAbsoluteUri ? location : new Uri(uri, location);
                continue;
            }
            // A non-success status disposes the response before the exception is rethrown, so only
            // successful responses leave this method.
            try { response.EnsureSuccessStatusCode(); return response; }
            catch { response.Dispose(); throw; }
        }
        throw new IOException("Zu viele Weiterleitungen beim Update.");
    }

    /// <summary>Lädt die Versionsinformation vom Server und vergleicht sie mit der installierten EXE-Version.</summary>
    public static async Task<UpdateInfo> CheckAsync(string? manifestUrl)
    {
        // A blank or null argument falls back to the built-in manifest address.
        if (string.IsNullOrWhiteSpace(manifestUrl)) manifestUrl = DefaultVersionUrl;
        using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(20));
        using HttpResponseMessage response = await GetAsync(RequireHttps(manifestUrl), timeout.Token).ConfigureAwait(false);
        using CancellationTokenRegistration abort = timeout.Token.Register(response.Dispose);
        using Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        using MemoryStream data = new();
        byte[] buffer = new byte[8192];
        int read;
        // The registration above disposes the response when the 20-second token fires, which also
        // ends a read that has stalled.
        while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, timeout.Token).ConfigureAwait(false)) > 0)
        {
            // The 1 MiB cap is checked before each write. For example, 1,044,480 bytes already
            // held plus a full 8,192-byte read gives 1,052,672, which throws.
            if (data.Length + read > 1024 * 1024) throw new IOException("Update-Manifest ist zu groß.");
            data.Write(buffer, 0, read);
        }
        // The current date is passed in so that the release-date rule in Parse can be exercised
        // with any day.
        return Parse(Encoding.UTF8.GetString(data.ToArray()), CurrentFileVersion, DateTime.Today);
    }

    /// <summary>Interpretiert ein JSON-Manifest oder die bestehende HPlanVersion.txt.</summary>
    public static UpdateInfo Parse(string content, Version? local, DateTime today)
    {
        // Whitespace and a leading byte-order mark are removed, and null becomes empty. Empty
        // content then fails the two-field check of the text format.
        content = (content ?? "").Trim().TrimStart('\uFEFF').Trim();
        UpdateInfo info;
        // Content that starts with a brace is read as JSON, and anything else is read as the
        // semicolon text format.
        if (content.StartsWith("{", StringComparison.Ordinal))
        {
            info = Newtonsoft.Json.JsonConvert.DeserializeObject<UpdateInfo>(content) ?? throw new InvalidDataException("Leere Updateinformation.");
            // A JSON manifest must carry exactly 64 hex digits and an HTTPS download address, or
            // the whole manifest is rejected.
            if (!System.Text.RegularExpressions.Regex.IsMatch(info.Sha256 ?? "", @"\A[0-9a-fA-F]{64}\z"))
                throw new InvalidDataException("Im JSON-Manifest fehlt ein gültiger SHA-256-Prüfwert.");
            RequireHttps(info.DownloadUrl);
        }
        else
        {
            // The text format needs exactly two fields, a date in one of the four listed formats
            // and a version. It gives no checksum and always points to the default setup address.
            string[] parts = content.Split(';');
            if (parts.Length != 2 || !DateTime.TryParseExact(parts[0].Trim(), new[] { "dd.MM.yyyy", "d.M.yyyy", "yyyy-MM-dd", "yyyyMMdd" },
                CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime releaseDate))
                throw new InvalidDataException("Ungültige Versionsdatei. Erwartet: Datum;Version, z. B. 03.10.2026;2.2.1.0");
            info = new UpdateInfo { Version = parts[1].Trim(), ReleaseDate = releaseDate.Date, DownloadUrl = DefaultSetupUrl,
                ReleaseNotes = "Das Update wird heruntergeladen. Anschließend wird der Haushaltsplan geschlossen und das Installationsprogramm gestartet. Nach erfolgreicher Installation startet der Haushaltsplan wieder. Folgen Sie den Anweisungen des Setups." };
        }
        // Version.TryParse needs at least major and minor parts, so a bare "3" is rejected.
        if (!Version.TryParse(info.Version, out Version? remote)) throw new InvalidDataException("Ungültige Versionsnummer in der Versionsdatei.");
        remote = Normalize(remote);
        local = Normalize(local!);
        // A release date after today blocks the update whatever the version is, and the message
        // names the date it opens.
        if (info.ReleaseDate.HasValue && info.ReleaseDate.Value.Date > today.Date)
        {
            info.Available = false;
            info.Message = $"Version {remote} ist erst ab {info.ReleaseDate.Value:dd.MM.yyyy} freigegeben.";
            return info;
        }
        // Only a strictly higher server version is offered, so an equal or lower one reports the
        // installed version as current.
        info.Available = remote > local;
        info.Message = info.Available
            ? $"Version {remote} ist verfügbar. Installierte Dateiversion: {local}"
            : $"Die installierte Dateiversion {local} ist aktuell (Server: {remote}).";
        return info;
    }

    private static Version Normalize(Version value) =>
        new Version(value.Major, value.Minor, Math.Max(0, value.Build), Math.Max(0, value.Revision));

    /// <summary>Lädt die Setup-EXE mit Prüfsumme und eindeutigem Zwischenspeicher herunter.</summary>
    public static async Task<string> DownloadAsync(UpdateInfo info, IProgress<double>? progress, CancellationToken cancel)
    {
        // Only an UpdateInfo that Parse marked as Available is downloaded.
        if (info == null || !info.Available) throw new InvalidOperationException("Kein freigegebenes Update verfügbar.");
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelbeZa", "Haushaltsplan", "Updates");
        Directory.CreateDirectory(folder);
        // A fresh GUID name keeps this download from clashing with earlier ones, and
        // FileMode.CreateNew below refuses to overwrite anything.
        string path = Path.Combine(folder, "Setup_" + Guid.NewGuid().ToString("N") + ".exe");
        // The body is written to a ".partial" file and renamed only after every check has passed.
        string temp = path + ".partial";
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        // The linked token fires either when the caller cancels or after 10 minutes.
        timeout.CancelAfter(TimeSpan.FromMinutes(10));
        try
        {
            using (HttpResponseMessage response = await GetAsync(RequireHttps(info.DownloadUrl), timeout.Token).ConfigureAwait(false))
            using (CancellationTokenRegistration abort = timeout.Token.Register(response.Dispose))
            using (Stream input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (FileStream output = new(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
            {
                long? length = response.Content.Headers.ContentLength;
                // The announced Content-Length is checked first. The running total is checked
                // again below, because the header may be missing or may not match the body.
                if (length > 512L * 1024 * 1024) throw new IOException("Das Update überschreitet 512 MB.");
                long total = 0;
                byte[] buffer = new byte[81920];
                int read;
                while ((read = await input.ReadAsync(buffer, 0, buffer.Length, timeout.Token).ConfigureAwait(false)) > 0)
                {
                    total += read;
                    if (total > 512L * 1024 * 1024) throw new IOException("Das Update überschreitet 512 MB.");
                    await output.WriteAsync(buffer, 0, read, timeout.Token).ConfigureAwait(false);
                    // Progress is reported as a percentage, or as 0 throughout when no length was
                    // announced.
                    progress?.Report(length > 0 ? (double)total / length.Value * 100 : 0);
                }
                // An empty body, or a byte count that differs from the announced length, is
                // rejected.
                if (total == 0 || (length.HasValue && total != length.Value)) throw new IOException("Unvollständiger Update-Download.");
            }
            // Disposal by the cancellation registration can end the stream early, so cancellation
            // is checked before the file is examined.
            timeout.Token.ThrowIfCancellationRequested();
            ValidateExecutable(temp);
            // With a manifest hash the file must match it. Without one, as with the text format,
            // the computed hash is stored in info so that StartInstallerAsync can verify the same
            // file later.
            if (!string.IsNullOrEmpty(info.Sha256)) Verify(temp, info.Sha256); else info.Sha256 = Hash(temp);
            // The file gets its final name only after validation, so any path that is returned has
            // passed the checks.
            File.Move(temp, path);
            return path;
        }
        catch
        {
            // Only the partial file is removed, and any failure, including cancellation, is
            // rethrown to the caller.
            if (File.Exists(temp)) File.Delete(temp);
            throw;
        }
    }

    /// <summary>Vergleicht den heruntergeladenen Installer mit dem vom Server angekündigten SHA-256-Wert.</summary>
    public static void Verify(string path, string expected)
    {
        using FileStream stream = File.OpenRead(path);
        using SHA256 sha = SHA256.Create();
        // The hash becomes 64 uppercase hex digits with no dashes, and the case-insensitive
        // comparison also accepts lowercase manifest values.
        string actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
        if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Die SHA-256-Prüfung ist fehlgeschlagen. Die Installation wurde blockiert.");
    }

    public static string Hash(string path)
    {
        using FileStream stream = File.OpenRead(path);
        using SHA256 sha = SHA256.Create();
        // The output has the same format as the comparison in Verify, so it can be passed back to
        // Verify unchanged.
        return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
    }

    public static void ValidateExecutable(string path)
    {
        using FileStream stream = File.OpenRead(path);
        using BinaryReader reader = new(stream);
        // The checks follow the Windows PE layout. The file must be at least 64 bytes long and
        // start with the two-byte signature, and the header offset is read from position 60.
        if (stream.Length < 64 || reader.ReadUInt16() != 0x5A4D) throw new InvalidDataException("Der Download ist keine Windows-EXE (möglicherweise eine Fehlerseite).");
        stream.Position = 60;
        int pe = reader.ReadInt32();
        // The header offset must lie past the first 64 bytes and leave at least 24 bytes before
        // the end of the file.
        if (pe < 64 || pe > stream.Length - 24) throw new InvalidDataException("Ungültige Windows-EXE.");
        stream.Position = pe;
        if (reader.ReadUInt32() != 0x00004550u) throw new InvalidDataException("Ungültiger PE-Dateikopf.");
    }

    /// <summary>Startet den Updatehelfer; erst bei Rückmeldung darf die Anwendung beendet werden.</summary>
    public static async Task StartInstallerAsync(string path, UpdateInfo info)
    {
        // The hash and header are checked again on the file as it is now, in the window between
        // download and launch.
        Verify(path, info.Sha256);
        ValidateExecutable(path);
        // The embedded helper script is written beside the installer under a unique name. The
        // ready path is the marker file the helper is told to create.
        string helper = Path.Combine(Path.GetDirectoryName(path)!, "Install-" + Guid.NewGuid().ToString("N") + ".ps1");
        string ready = helper + ".ready";
        using (Stream? resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("BelbeZa.UpdateInstall.ps1"))
        {
            if (resource == null) throw new IOException("Updatehelfer fehlt.");
            using FileStream file = File.Create(helper);
            resource.CopyTo(file);
        }
        // PowerShell is started from the full system-folder path rather than found through a PATH
        // search.
        ProcessStartInfo psi = new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            Arguments = "-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -File " + Quote(helper) +
                " -ParentId " + Process.GetCurrentProcess().Id + " -Installer " + Quote(path) + " -Exe " + Quote(ExecutablePath) +
                " -ExpectedHash " + Quote(info.Sha256!) + " -ExpectedVersion " + Quote(info.Version!) + " -ReadyFile " + Quote(ready)
        };
        using Process? helperProcess = Process.Start(psi) ?? throw new IOException("Updatehelfer konnte nicht gestartet werden.");
        // Polls every 100 ms for about 10 seconds. The method returns as soon as the ready file
        // appears, and it deletes that file first. If the helper exits before that, the method
        // throws instead.
        for (int i = 0; i < 100; i++)
        {
            if (File.Exists(ready)) { File.Delete(ready); return; }
            if (helperProcess.HasExited) throw new IOException("Updatehelfer wurde beendet. Windows-PowerShell-Richtlinien und Updateprotokoll prüfen.");
            await Task.Delay(100);
        }
        // Killing the helper is best effort, and the exception that follows keeps the application
        // open.
        try { helperProcess.Kill(); } catch { }
        throw new IOException("Updatehelfer ist nicht bereit. Die Anwendung bleibt geöffnet.");
    }

    private static string Quote(string value)
    {
        // Every argument is wrapped in double quotes on one command line, so a quote or a line
        // break inside a value would split it. Such values are rejected.
        if (value.IndexOfAny(new[] { '"', '\r', '\n' }) >= 0) throw new InvalidDataException("Ungültiger Updateparameter.");
        return "\"" + value + "\"";
    }
}
