/*
 * Builds the activation request stored as PendingRequest on a CustomerRecord, or returns the
 * existing one when nothing relevant has changed. Reusing it keeps the same RequestId across
 * retries.
 */
using System;

namespace BelbeZa.Haushaltsplan.Licensing
{
    public static class ActivationRequests
    {
        public static ActivationRequest Prepare(CustomerRecord record, string installationId, CustomerData customer, int profiles)
        {
            // Zero is the only value below 2 that is accepted, matching the "Unbegrenzt" choice in
            // the message; 1 is refused.
            if (profiles < 0 || profiles == 1 || profiles > 10000)
                throw new InvalidOperationException("Bitte 2 bis 10.000 Profile oder Unbegrenzt wählen.");
            var validation = CustomerValidator.Validate(customer);
            if (!validation.IsValid) throw new InvalidOperationException(validation.Message);
            var prepared = record.PendingRequest;
            // Contacts are compared through their serialized JSON, so a change in any contact
            // field produces a new request.
            if (prepared != null && prepared.Version == 2 && prepared.InstallationId == installationId && prepared.RequestedProfiles == profiles &&
                LicenseProtocol.Json(prepared.Contact) == LicenseProtocol.Json(validation.Data)) return prepared;
            var data = new ActivationRequest
            {
                Version = 2,
                InstallationId = installationId,
                Customer = validation.Data.FullName,
                Contact = validation.Data,
                RequestedProfiles = profiles
            };
            // The receipt and acceptance time belonged to the replaced request, so they are
            // cleared.
            record.PendingRequest = data;
            record.LastReceipt = null;
            record.LastAcceptedUtc = null;
            return data;
        }
    }
}
