/*
 * Holds the seven customer contact strings, each defaulting to empty, plus a derived full name
 * that is left out of JSON. Trimmed gives a normalized copy; HasRequiredFields checks that every
 * field is non-blank.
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

        [JsonIgnore]
        public string FullName => (FirstName + " " + LastName).Trim();

        /// <summary>
        /// The copy is shallow, but every member is an immutable string, so it is independent in
        /// practice.
        /// </summary>
        public CustomerData Copy() { return (CustomerData)MemberwiseClone(); }

        public CustomerData Trimmed()
        {
            // Null fields become empty strings, so later checks can read Length without a null
            // check.
            return new CustomerData
            {
                LastName = (LastName ?? "").Trim(),
                FirstName = (FirstName ?? "").Trim(),
                Street = (Street ?? "").Trim(),
                PostalCode = (PostalCode ?? "").Trim(),
                City = (City ?? "").Trim(),
                Mobile = (Mobile ?? "").Trim(),
                Email = (Email ?? "").Trim()
            };
        }

        public bool HasRequiredFields()
        {
            return !string.IsNullOrWhiteSpace(LastName) && !string.IsNullOrWhiteSpace(FirstName) && !string.IsNullOrWhiteSpace(Street)
                && !string.IsNullOrWhiteSpace(PostalCode) && !string.IsNullOrWhiteSpace(City) && !string.IsNullOrWhiteSpace(Mobile)
                && !string.IsNullOrWhiteSpace(Email);
        }
    }
}
