using System.IdentityModel.Claims;
using System.ServiceModel;

namespace IxlaNo.Wcf
{
    public static class WcfContextHelper
    {
        /// <summary>
        /// Returns the subject distinguished name of the certificate the caller of the current
        /// operation authenticated with, or null when there is no security context or no certificate.
        /// </summary>
        public static string GetDistinguishedNameFromContext()
        {
            var securityContext = ServiceSecurityContext.Current;
            if (securityContext == null)
            {
                return null;
            }

            foreach (var claimSet in securityContext.AuthorizationContext.ClaimSets)
            {
                var certificateClaimSet = claimSet as X509CertificateClaimSet;
                if (certificateClaimSet != null)
                {
                    return certificateClaimSet.X509Certificate.Subject;
                }
            }

            return null;
        }
    }
}
