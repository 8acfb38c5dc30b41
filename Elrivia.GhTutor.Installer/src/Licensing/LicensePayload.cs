/*
 * Holds the license fields as a data contract, giving each a short serialized name and a fixed
 * order so that serialized output lists the fields in the same sequence.
 */
using System.Runtime.Serialization;

namespace Elrivia.GhTutor.Licensing
{
    [DataContract]
    public sealed class LicensePayload
    {
        /// <summary>
        /// Defaults to 1 only when created with new; the data contract serializer skips
        /// constructors and initializers, so a payload read without "v" gets 0.
        /// </summary>
        [DataMember(Name = "v", Order = 0)]
        public int Version { get; set; } = 1;

        [DataMember(Name = "product", Order = 1)]
        public string Product { get; set; }

        [DataMember(Name = "licenseId", Order = 2)]
        public string LicenseId { get; set; }

        [DataMember(Name = "customer", Order = 3)]
        public string Customer { get; set; }

        [DataMember(Name = "machine", Order = 4)]
        public string Machine { get; set; }

        /// <summary>
        /// Dates are plain strings, so nothing here checks their format or parses them.
        /// </summary>
        [DataMember(Name = "issuedUtc", Order = 5)]
        public string IssuedUtc { get; set; }

        [DataMember(Name = "expiresUtc", Order = 6)]
        public string ExpiresUtc { get; set; }
    }
}
