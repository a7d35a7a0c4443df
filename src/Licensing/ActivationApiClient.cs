/*
 * Talks to an HTTPS activation service: a GET health check, and a POST that submits an activation
 * request as JSON. Both calls go through CallAsync. It sets a per-call deadline linked to the
 * caller's token, caps the response body at 32 KiB and parses it as an ActivationReply. It checks
 * the service name and protocol before the HTTP status, so any body from a foreign server ends as
 * WRONG_SERVICE. Failures become ActivationApiException with a code, while caller cancellation
 * surfaces as OperationCanceledException. ActivationRequests.Prepare builds or reuses the pending
 * request kept on a CustomerRecord, so that a retry sends the same RequestId.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace BelbeZa.Haushaltsplan.Licensing
{
    public sealed class ActivationApiClient : IDisposable
    {
        /// <summary>
        /// Every reply must carry exactly this value in Service, and Protocol 2, or CallAsync
        /// rejects it.
        /// </summary>
        public const string ServiceName = "BelbeZa.Activation";
        private readonly Uri _endpoint;
        private readonly HttpClient _http;

        /// <summary>
        /// Redirects are not followed, so a 3xx reply is parsed like any other body and normally
        /// fails the service check.
        /// </summary>
        public ActivationApiClient(string endpoint)
            : this(endpoint, new HttpClientHandler { AllowAutoRedirect = false })
        {
        }

        public ActivationApiClient(string endpoint, HttpMessageHandler handler)
        {
            // The endpoint must be an absolute https URI with no user info, query or fragment.
            // CheckAsync depends on the missing query when it appends its own.
            if (!Uri.TryCreate(endpoint, UriKind.Absolute, out _endpoint) ||
                _endpoint.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(_endpoint.UserInfo) ||
                !string.IsNullOrEmpty(_endpoint.Query) || !string.IsNullOrEmpty(_endpoint.Fragment))
                throw new InvalidOperationException("Die Freischaltadresse muss eine vollständige HTTPS-Adresse ohne Parameter sein.");
            // The client never times out on its own; only the linked token in CallAsync limits
            // each call (6 s health check, 35 s submission).
            _http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("BelbeZaHaushaltsplan/2.3");
        }

        public async Task<ActivationReply> CheckAsync(CancellationToken cancellation)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_endpoint.AbsoluteUri + "?action=health")))
                return await CallAsync(request, TimeSpan.FromSeconds(6), cancellation).ConfigureAwait(false);
        }

        public async Task<ActivationReply> SendAsync(ActivationRequest data, CancellationToken cancellation)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Post, _endpoint))
            {
                // The body is {"Action":"request","Request":{…}}, encoded as UTF-8 without a byte
                // order mark.
                request.Content = new StringContent(LicenseProtocol.Json(new { Action = "request", Request = data }), new UTF8Encoding(false), "application/json");
                var reply = await CallAsync(request, TimeSpan.FromSeconds(35), cancellation).ConfigureAwait(false);
                // A success needs Accepted, the same RequestId echoed back, and a receipt of
                // "RMC-" plus 16 uppercase hex digits. Anything else is UNKNOWN_RESULT, because
                // the server may already have stored the request.
                if (!reply.Accepted || reply.RequestId != data.RequestId || !Regex.IsMatch(reply.Receipt ?? "", @"\ARMC-[A-F0-9]{16}\z"))
                    throw new ActivationApiException("Die Serverbestätigung ist unvollständig. Der Versandstatus ist unklar. Bei erneuter Anforderung wird dieselbe Anforderungsnummer verwendet.", "UNKNOWN_RESULT", null);
                return reply;
            }
        }

        private async Task<ActivationReply> CallAsync(HttpRequestMessage request, TimeSpan timeout, CancellationToken cancellation)
        {
            // The linked source fires either when the caller cancels or when the timeout passes.
            using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            {
                // The timer starts here, so it covers connecting, the headers and the body read
                // together.
                deadline.CancelAfter(timeout);
                try
                {
                    // ResponseHeadersRead returns once the headers arrive, so the body is read
                    // only through the capped reader. The registration disposes the response when
                    // the deadline fires, which aborts a stalled read; that read then throws
                    // IOException or ObjectDisposedException rather than
                    // OperationCanceledException.
                    using (var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false))
                    using (deadline.Token.Register(response.Dispose))
                    {
                        string text = await ReadBoundedAsync(response.Content, deadline.Token).ConfigureAwait(false);
                        ActivationReply reply;
                        // Type names in the JSON are ignored and nesting is limited to 8 levels.
                        try { reply = Newtonsoft.Json.JsonConvert.DeserializeObject<ActivationReply>(text, new Newtonsoft.Json.JsonSerializerSettings { MaxDepth = 8, TypeNameHandling = Newtonsoft.Json.TypeNameHandling.None }); }
                        catch (Newtonsoft.Json.JsonException) { throw new ActivationApiException("Der Freischaltdienst liefert keine gültige Antwort. Einrichtung der PHP-Dateien prüfen.", "INVALID_RESPONSE", null); }
                        // This check runs before the status code, so an error page from a web
                        // server is never passed off as a service message.
                        if (reply == null || reply.Service != ServiceName || reply.Protocol != 2)
                            throw new ActivationApiException("Der Freischaltdienst ist unter dieser Adresse noch nicht korrekt eingerichtet.", "WRONG_SERVICE", null);
                        // A proper service envelope with an error status gives the server's own
                        // code (SERVER if there is none) and its message, once SafeMessage has
                        // checked it.
                        if (!response.IsSuccessStatusCode)
                            throw new ActivationApiException(SafeMessage(reply.Message), reply.Code ?? "SERVER", reply.Errors);
                        return reply;
                    }
                }
                catch (Exception exception) when (deadline.IsCancellationRequested && (exception is IOException || exception is ObjectDisposedException || exception is HttpRequestException))
                {
                    // Both sources can be cancelled at once; caller cancellation wins and is
                    // reported as a plain cancellation.
                    if (cancellation.IsCancellationRequested) throw new OperationCanceledException(cancellation);
                    throw new ActivationApiException("Zeitüberschreitung beim Lesen der Serverantwort. Bitte dieselbe Anforderung erneut versuchen.", "TIMEOUT", null);
                }
                catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
                {
                    // Reached only when the deadline, not the caller, cancelled. Cancellation by
                    // the caller skips this filter and propagates unchanged.
                    throw new ActivationApiException("Zeitüberschreitung. Der Versandstatus kann unklar sein. Erneutes Anfordern verwendet dieselbe Anforderungsnummer.", "TIMEOUT", null);
                }
                catch (HttpRequestException)
                {
                    // Any other transport failure, for example DNS, TLS or a refused connection,
                    // while the deadline is still open.
                    throw new ActivationApiException("Keine sichere Verbindung zum Freischaltdienst. Internetverbindung und Serveradresse prüfen.", "NETWORK", null);
                }
            }
        }

        /// <summary>
        /// Server text is shown only if it is non-blank and at most 1200 characters; otherwise a
        /// generic refusal is shown.
        /// </summary>
        private static string SafeMessage(string message)
        {
            if (!string.IsNullOrWhiteSpace(message) && message.Length <= 1200) return message;
            return "Der Freischaltdienst hat die Anforderung nicht angenommen.";
        }

        private static async Task<string> ReadBoundedAsync(HttpContent content, CancellationToken cancellation)
        {
            // A declared length is rejected up front. With no Content-Length header the comparison
            // is false and the loop enforces the limit.
            if (content.Headers.ContentLength > 32768) throw new ActivationApiException("Die Serverantwort ist zu groß.", "INVALID_RESPONSE", null);
            using (var input = await content.ReadAsStreamAsync().ConfigureAwait(false)) using (var memory = new System.IO.MemoryStream())
            {
                var buffer = new byte[4096]; int read;
                while ((read = await input.ReadAsync(buffer, 0, buffer.Length, cancellation).ConfigureAwait(false)) > 0)
                {
                    // For example, 30720 bytes stored plus a 4096-byte chunk makes 34816, which is
                    // rejected; exactly 32768 bytes still passes.
                    if (memory.Length + read > 32768) throw new ActivationApiException("Die Serverantwort ist zu groß.", "INVALID_RESPONSE", null);
                    memory.Write(buffer, 0, read);
                }
                // GetString keeps a leading byte order mark as U+FEFF, which would break the JSON
                // parse, so it is stripped here.
                return Encoding.UTF8.GetString(memory.ToArray()).TrimStart('\uFEFF');
            }
        }

        /// <summary>
        /// The HttpClient was built with the handler and disposes it too.
        /// </summary>
        public void Dispose() { _http.Dispose(); }
    }

    public static class ActivationRequests
    {
        /// <summary>
        /// Profiles must be 1 to 10000 and the customer must pass CustomerValidator, which also
        /// normalizes the data. The record is changed in memory only; nothing is written to disk
        /// here.
        /// </summary>
        public static ActivationRequest Prepare(CustomerRecord record, string installationId, CustomerData customer, int profiles)
        {
            if (profiles < 1 || profiles > 10000) throw new InvalidOperationException("Bitte 1 bis 10.000 Haushalte wählen.");
            var parts = CustomerValidator.Validate(customer);
            if (!parts.IsValid) throw new InvalidOperationException(parts.Message);
            var pending = record.PendingRequest;
            // Contacts are compared through their serialized JSON because CustomerData has no
            // value equality. The data is already normalized, so input that differs only in
            // spacing, or a phone number written in another format, still reuses the pending
            // request and its RequestId.
            if (pending != null && pending.Version == 2 && pending.InstallationId == installationId && pending.RequestedProfiles == profiles && LicenseProtocol.Json(pending.Contact) == LicenseProtocol.Json(parts.Data))
                return pending;
            var request = new ActivationRequest { Version = 2, InstallationId = installationId, Customer = parts.Data.FullName, Contact = parts.Data, RequestedProfiles = profiles };
            // A new request gets a fresh RequestId from its initializer, so the receipt and
            // acceptance time of the old one are cleared.
            record.PendingRequest = request; record.LastReceipt = null; record.LastAcceptedUtc = null;
            return request;
        }
    }
}
