/*
 * Holds a customer's contact fields and the stored record around them: the cached activation
 * request and the last receipt. Trimmed turns null into empty and strips whitespace;
 * HasRequiredFields checks only that each field is non-blank, while format rules live in
 * CustomerValidator.
 */
using Newtonsoft.Json;

namespace BelbeZa.Haushaltsplan.Licensing
{
    public sealed class CustomerData
    {
        public string LastName { get; set; } = "";
        public string FirstName { get; set; } = "";
        public string Street { get; set; } = "";
        public string PostalCode { get; set; } = "";
        public string City { get; set; } = "";
        public string Mobile { get; set; } = "";
        public string Email { get; set; } = "";
        /// <summary>
        /// This value is derived and left out of JSON. For example, an empty FirstName with
        /// LastName "Meier" gives "Meier" after the trim.
        /// </summary>
        [JsonIgnore] public string FullName => (FirstName + " " + LastName).Trim();
        /// <summary>
        /// A memberwise copy is enough here because every field is an immutable string.
        /// </summary>
        public CustomerData Copy() { return (CustomerData)MemberwiseClone(); }
        public CustomerData Trimmed() { return new CustomerData { LastName = (LastName ?? "").Trim(), FirstName = (FirstName ?? "").Trim(), Street = (Street ?? "").Trim(), PostalCode = (PostalCode ?? "").Trim(), City = (City ?? "").Trim(), Mobile = (Mobile ?? "").Trim(), Email = (Email ?? "").Trim() }; }
        public bool HasRequiredFields()
        {
            return !string.IsNullOrWhiteSpace(LastName) && !string.IsNullOrWhiteSpace(FirstName) &&
                !string.IsNullOrWhiteSpace(Street) && !string.IsNullOrWhiteSpace(PostalCode) &&
                !string.IsNullOrWhiteSpace(City) && !string.IsNullOrWhiteSpace(Mobile) && !string.IsNullOrWhiteSpace(Email);
        }
    }

    public sealed class CustomerRecord
    {
        public CustomerData Details { get; set; } = new CustomerData();
        /// <summary>
        /// Defaults to 2, the smallest finite profile count Prepare accepts.
        /// </summary>
        public int RequestedProfiles { get; set; } = 2;
        public ActivationRequest PendingRequest { get; set; }
        public string LastReceipt { get; set; }
        public string LastAcceptedUtc { get; set; }
    }
}
