/*
 * Holds the addresses and certificate names a relying party needs, serialized as a data contract.
 * It has value equality over all four strings, compared through StringCompare, so it can act as a
 * dictionary key or be compared against a stored configuration.
 */
using System.Runtime.Serialization;

namespace IxlaNo.IdentityModel.Configuration
{
    [DataContract(Namespace = "http://ixlano.com")]
    public class RelyingPartyConfiguration
        : System.IEquatable<RelyingPartyConfiguration>
    {
        [DataMember]
        public string Uri { get; set; }

        [DataMember]
        public string IssuerUri { get; set; }

        [DataMember]
        public string ClientCertificateName { get; set; }

        [DataMember]
        public string IssuerCertificateName { get; set; }

        public bool Equals(RelyingPartyConfiguration other)
        {
            if (other == null)
                return false;

            // Fields are compared in order, and the chain stops at the first pair that differs.
            return StringCompare.EqualTreatingNullOrWhiteSpaceAsEmpty(Uri, other.Uri)
                && StringCompare.EqualTreatingNullOrWhiteSpaceAsEmpty(IssuerUri, other.IssuerUri)
                && StringCompare.EqualTreatingNullOrWhiteSpaceAsEmpty(ClientCertificateName, other.ClientCertificateName)
                && StringCompare.EqualTreatingNullOrWhiteSpaceAsEmpty(IssuerCertificateName, other.IssuerCertificateName);
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            // The type test rejects other types before the typed overload runs; a derived instance
            // passes it.
            return obj is RelyingPartyConfiguration && Equals(obj as RelyingPartyConfiguration);
        }

        /// <summary>
        /// Hashed as Equals compares: ignoring case, with blank strings hashed as missing ones.
        /// </summary>
        public override int GetHashCode()
        {
            // unchecked lets the multiply-and-xor wrap on overflow instead of throwing in a
            // checked build. Each step multiplies the running hash by 397 and xors in the next
            // field's hash, so field order affects the result.
            unchecked
            {
                var hashCode = StringCompare.HashTreatingNullOrWhiteSpaceAsEmpty(Uri);
                hashCode = (hashCode * 397) ^ StringCompare.HashTreatingNullOrWhiteSpaceAsEmpty(IssuerUri);
                hashCode = (hashCode * 397) ^ StringCompare.HashTreatingNullOrWhiteSpaceAsEmpty(ClientCertificateName);
                hashCode = (hashCode * 397) ^ StringCompare.HashTreatingNullOrWhiteSpaceAsEmpty(IssuerCertificateName);
                return hashCode;
            }
        }
    }
}
