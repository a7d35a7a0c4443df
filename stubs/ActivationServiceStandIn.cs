// Stand-in for the vendor's activation service (the licence server that ActivationApiClient calls),
// as an HttpMessageHandler for `new ActivationApiClient(endpoint, handler)`; no network is used. It
// answers the health check as the service does and, being no licence server, refuses every
// request. Not part of the Windows program.
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BelbeZa.Haushaltsplan.Stubs
{
    public sealed class ActivationServiceStandIn : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var reply = new JObject { ["Service"] = "BelbeZa.Activation", ["Protocol"] = 2, ["Ready"] = true, ["AddressVerification"] = "plausibility" };
            var status = HttpStatusCode.OK;
            if (request.Method != HttpMethod.Get || request.RequestUri.Query != "?action=health")
            {
                string body = request.Content == null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
                JObject sent = null;
                try { sent = JObject.Parse(body); } catch (JsonException) { }
                status = HttpStatusCode.Forbidden;
                reply["Accepted"] = false;
                reply["RequestId"] = sent?["Request"]?["RequestId"];
                reply["Code"] = "NOT_ISSUED";
                reply["Message"] = "Dieser Dienst stellt keine Freischaltungen aus.";
            }
            return new HttpResponseMessage(status) { Content = new StringContent(reply.ToString(), Encoding.UTF8, "application/json"), RequestMessage = request };
        }
    }
}
