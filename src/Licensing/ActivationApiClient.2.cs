/*
 * Talks to the activation web service and turns every exchange into either an ActivationReply or
 * an ActivationApiException that carries a code. CheckAsync (a GET with action=health and a 6 s
 * limit) and SendAsync (a POST of the JSON request with a 35 s limit) both go through CallAsync.
 * CallAsync links the caller's token to a per-call deadline, reads at most 32 KiB of body, and
 * deserializes it. It checks the service name and protocol 2 before it looks at the HTTP status. A
 * deadline expiry becomes a TIMEOUT error, while a cancellation by the caller stays an
 * OperationCanceledException.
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
        /// Every reply must carry exactly this value in Service, or CallAsync rejects it as
        /// WRONG_SERVICE.
        /// </summary>
        public const string ServiceName = "BelbeZa.Activation";
        private readonly Uri _endpoint;
        private readonly HttpClient _http;

        /// <summary>
        /// With redirects off, a redirect response comes back to CallAsync as it is; its body then
        /// has to pass the same service and protocol checks as any other reply.
        /// </summary>
        public ActivationApiClient(string endpoint) : this(endpoint, new HttpClientHandler { AllowAutoRedirect = false }) { }

        public ActivationApiClient(string endpoint, HttpMessageHandler handler)
        {
            // A query is refused because CheckAsync appends "?action=health" straight onto
            // AbsoluteUri. An endpoint that already had a query would end up with two question
            // marks.
            if (!Uri.TryCreate(endpoint, UriKind.Absolute, out _endpoint) || _endpoint.Scheme != Uri.UriSchemeHttps ||
                !string.IsNullOrEmpty(_endpoint.UserInfo) || !string.IsNullOrEmpty(_endpoint.Query) || !string.IsNullOrEmpty(_endpoint.Fragment))
                throw new InvalidOperationException("Die Freischaltadresse muss eine vollständige HTTPS-Adresse ohne Parameter sein.");
            // The client's own timeout is switched off, so the per-call deadline in CallAsync is
            // the only limit and its expiry reaches the catch blocks there.
            _http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("BelbeZaHaushaltsplan/2.2");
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
                request.Content = new StringContent(LicenseProtocol.Json(new { request = data }), new UTF8Encoding(false), "application/json");
                var reply = await CallAsync(request, TimeSpan.FromSeconds(35), cancellation).ConfigureAwait(false);
                // A reply can pass CallAsync and still not confirm this request. It must be
                // accepted, echo the same RequestId and carry a receipt such as
                // "RMC-0123456789ABCDEF" (uppercase hex only). Because Prepare reuses the pending
                // request, a retry keeps that RequestId.
                if (!reply.Accepted || reply.RequestId != data.RequestId || !Regex.IsMatch(reply.Receipt ?? "", @"\ARMC-[A-F0-9]{16}\z"))
                    throw new ActivationApiException("Die Serverbestätigung ist unvollständig. Der Versandstatus ist unklar. Bei erneuter Anforderung wird dieselbe Anforderungsnummer verwendet.", "UNKNOWN_RESULT");
                return reply;
            }
        }

        private async Task<ActivationReply> CallAsync(HttpRequestMessage request, TimeSpan timeout, CancellationToken cancellation)
        {
            // The linked source fires on either the caller's token or CancelAfter. The catch
            // blocks tell the two apart by checking the caller's token alone.
            using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            {
                deadline.CancelAfter(timeout);
                try
                {
                    // Reading only the headers first lets ReadBoundedAsync stream the body and
                    // stop at the limit. The registration disposes the response when the deadline
                    // fires, so a stalled read is aborted instead of hanging.
                    using (var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false))
                    using (deadline.Token.Register(response.Dispose))
                    {
                        var text = await ReadBoundedAsync(response.Content, deadline.Token).ConfigureAwait(false);
                        ActivationReply reply;
                        try
                        {
                            reply = Newtonsoft.Json.JsonConvert.DeserializeObject<ActivationReply>(text, new Newtonsoft.Json.JsonSerializerSettings { MaxDepth = 8, TypeNameHandling = Newtonsoft.Json.TypeNameHandling.None });
                        }
                        catch (Newtonsoft.Json.JsonException)
                        {
                            throw new ActivationApiException("Der Freischaltdienst liefert keine gültige Antwort. Einrichtung der PHP-Dateien prüfen.", "INVALID_RESPONSE");
                        }
                        // This check comes before the status check, so an error page from some
                        // other server is never shown as a service message.
                        if (reply == null || reply.Service != ServiceName || reply.Protocol != 2)
                            throw new ActivationApiException("Der Freischaltdienst ist unter dieser Adresse noch nicht korrekt eingerichtet.", "WRONG_SERVICE");
                        // A failure status with a genuine service body passes on the server's
                        // message, code and field errors; the code falls back to SERVER.
                        if (!response.IsSuccessStatusCode)
                            throw new ActivationApiException(SafeMessage(reply.Message), reply.Code ?? "SERVER", reply.Errors);
                        return reply;
                    }
                }
                catch (Exception ex) when (deadline.IsCancellationRequested && (ex is IOException || ex is ObjectDisposedException || ex is HttpRequestException))
                {
                    // This covers read errors caused by disposing the response after the deadline
                    // fired. If the caller cancelled, it is reported as cancellation; otherwise it
                    // counts as a timeout.
                    if (cancellation.IsCancellationRequested) throw new OperationCanceledException(cancellation);
                    throw new ActivationApiException("Zeitüberschreitung beim Lesen der Serverantwort. Bitte dieselbe Anforderung erneut versuchen.", "TIMEOUT");
                }
                catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
                {
                    // A cancellation the caller did not ask for can only come from CancelAfter, so
                    // it counts as a timeout.
                    throw new ActivationApiException("Zeitüberschreitung. Der Versandstatus kann unklar sein. Erneutes Anfordern verwendet dieselbe Anforderungsnummer.", "TIMEOUT");
                }
                catch (HttpRequestException)
                {
                    // Any other transport failure is reported as a network problem.
                    throw new ActivationApiException("Keine sichere Verbindung zum Freischaltdienst. Internetverbindung und Serveradresse prüfen.", "NETWORK");
                }
            }
        }

        private static string SafeMessage(string message)
        {
            // The server text is used only if it is non-blank and at most 1200 characters;
            // otherwise a generic refusal is shown.
            return !string.IsNullOrWhiteSpace(message) && message.Length <= 1200 ? message : "Der Freischaltdienst hat die Anforderung nicht angenommen.";
        }

        private static async Task<string> ReadBoundedAsync(HttpContent content, CancellationToken cancellation)
        {
            const int maximum = 32 * 1024;
            // A declared length is checked up front. When the header is missing, the comparison
            // with null is false and only the streaming check below applies.
            if (content.Headers.ContentLength > maximum) throw new ActivationApiException("Die Serverantwort ist zu groß.", "INVALID_RESPONSE");
            using (var input = await content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var memory = new System.IO.MemoryStream())
            {
                var buffer = new byte[4096];
                int count;
                while ((count = await input.ReadAsync(buffer, 0, buffer.Length, cancellation).ConfigureAwait(false)) > 0)
                {
                    // The limit is inclusive: eight full reads of 4096 bytes reach exactly 32768
                    // and pass, but any further byte fails.
                    if (memory.Length + count > maximum) throw new ActivationApiException("Die Serverantwort ist zu groß.", "INVALID_RESPONSE");
                    memory.Write(buffer, 0, count);
                }
                // A leading byte order mark is stripped so the JSON parser sees the opening brace
                // first.
                return Encoding.UTF8.GetString(memory.ToArray()).TrimStart('\uFEFF');
            }
        }

        public void Dispose()
        {
            _http.Dispose();
        }
    }
}
