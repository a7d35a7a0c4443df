/*
 * Data shapes for the licensing exchange: the activation request sent or read back, the license
 * payload, and the signed envelope that wraps the payload as base64 alongside its signature.
 * LicenseProtocol parses and checks them.
 */
using System;
using System.Runtime.InteropServices;

namespace BelbeZa.Haushaltsplan.Licensing
{
    public sealed class ActivationRequest
    {
        /// <summary>
        /// Defaults to 1; Prepare sets 2, which makes ReadRequest require contact data and a
        /// profile count.
        /// </summary>
        public int Version { get; set; } = 1;
        public string Product { get; set; } = "BelbeZa.Haushaltsplan";
        /// <summary>
        /// Each new instance gets a fresh GUID and a creation time; deserialization replaces both
        /// with the stored values.
        /// </summary>
        public string RequestId { get; set; } = Guid.NewGuid().ToString("D");
        public string InstallationId { get; set; }
        public string Customer { get; set; } = "";
        public CustomerData Contact { get; set; }
        public string CreatedUtc { get; set; } = DateTime.UtcNow.ToString("O");
        public int RequestedProfiles { get; set; }
    }

    public sealed class LicenseData
    {
        public int Version { get; set; } = 1;
        public string Product { get; set; } = "BelbeZa.Haushaltsplan";
        public string LicenseId { get; set; } = Guid.NewGuid().ToString("D");
        public string InstallationId { get; set; }
        public string Customer { get; set; }
        public int MaxProfiles { get; set; }
        public string IssuedUtc { get; set; } = DateTime.UtcNow.ToString("O");
        public string RequestId { get; set; }
    }

    public sealed class SignedLicense
    {
        /// <summary>
        /// Verify decodes both properties from base64 and checks the signature over the exact
        /// payload bytes.
        /// </summary>
        public string Payload { get; set; }
        public string Signature { get; set; }
    }
}
