/*
 * Pairs a claim type with its value in a mutable holder.
 */
namespace IxlaNo.IdentityModel
{
    public class UserClaim
    {
        public UserClaim(string claimType, string value)
        {
            ClaimType = claimType;
            Value = value;
        }

        public string ClaimType { get; set; }

        public string Value { get; set; }
    }
}
