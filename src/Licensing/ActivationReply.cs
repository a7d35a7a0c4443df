/*
 * Holds the fields of one activation reply, such as readiness, acceptance, receipt, code, message
 * and an errors map, and defines the exception that carries an error code and an error map next to
 * its message.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BelbeZa.Haushaltsplan.Licensing
{
    public sealed class ActivationReply
    {
        public string Service { get; set; }
        public int Protocol { get; set; }
        public bool Ready { get; set; }
        public bool Accepted { get; set; }
        public string RequestId { get; set; }
        public string Receipt { get; set; }
        public string Code { get; set; }
        public string Message { get; set; }
        public string AddressVerification { get; set; }
        public Dictionary<string, string> Errors { get; set; }
    }

    public sealed class ActivationApiException : InvalidOperationException
    {
        public string Code { get; }
        public IDictionary<string, string> Errors { get; }

        public ActivationApiException(string message, string code = "NETWORK", IDictionary<string, string> errors = null)
            : base(message)
        {
            Code = code;
            // Errors is never null: without a map an empty dictionary is used, so handlers can
            // enumerate it directly.
            Errors = errors ?? new Dictionary<string, string>();
        }
    }
}
