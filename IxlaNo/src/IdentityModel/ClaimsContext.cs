/*
 * Builds a caller's user context from token claims. A principal is reduced to its identity, the
 * identity to a snapshot of its claims, and the claims are parsed into application, user, session
 * and name values. A non-claims identity, or a missing or non-GUID user id, is rejected with
 * SecurityAccessDeniedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using System.ServiceModel.Security;

namespace IxlaNo.IdentityModel
{
    /// <summary>
    /// Provides context about users based on token claims.
    /// </summary>
    public class ClaimsContext : UserContext
    {
        public ClaimsContext(short applicationId, Guid? userId, Guid? sessionId = null, string userName = null)
            : base(applicationId, userId, sessionId)
        {
            UserName = userName;
        }

        public static ClaimsContext FromPrincipal(System.Security.Principal.IPrincipal principal)
        {
            return FromIdentity(principal.Identity);
        }

        public static ClaimsContext FromIdentity(IIdentity identity)
        {
            var claimsIdentity = identity as ClaimsIdentity;

            // A null identity also fails this test and is rejected here.
            if (!(identity is ClaimsIdentity))
            {
                throw new SecurityAccessDeniedException("Identity is not a ClaimsIdentity");
            }

            // copy a snapshot to ensure the claims aren't changed while using them
            return FromClaims(claimsIdentity.Claims.ToArray());
        }

        /// <summary>
        /// When a claim type appears more than once, only the first match is read.
        /// </summary>
        public static ClaimsContext FromClaims(IReadOnlyCollection<Claim> claimCollection)
        {
            // userId is required
            var userIdClaim = claimCollection.FirstOrDefault(c => c.Type == "http://ixlano.com/userId");

            Guid? userID = null;
            Guid userIdTemp;
            if (userIdClaim != null && Guid.TryParse(userIdClaim.Value, out userIdTemp))
                userID = userIdTemp;

            if (!userID.HasValue)
            {
                throw new SecurityAccessDeniedException("Identity does not contain valid UserID");
            }

            // application defaults to 1
            var applicationIdClaim = claimCollection.FirstOrDefault(c => c.Type == "http://ixlano.com/applicationId");
            short applicationID = 1;
            // A value such as "70000" exceeds the short range, so TryParse fails and the
            // application id falls back to 1.
            if (applicationIdClaim != null)
            {
                // An unparsable applicationId keeps the default of 1 (TryParse leaves 0 on failure).
                if (!short.TryParse(applicationIdClaim.Value, out applicationID))
                    applicationID = 1;
            }

            // optional sessionId
            var sessionIdClaim = claimCollection.FirstOrDefault(c => c.Type == "http://ixlano.com/sessionId");

            Guid? sessionID = null;
            Guid sessionIDTemp;
            // A session claim that is present but not a GUID is treated as absent rather than
            // rejected.
            if (sessionIdClaim != null && Guid.TryParse(sessionIdClaim.Value, out sessionIDTemp))
                sessionID = sessionIDTemp;

            // optional userName
            var nameClaim = claimCollection.FirstOrDefault(c => c.Type == ClaimTypes.Name);
            string userName = null;
            if (nameClaim != null)
            {
                userName = nameClaim.Value;
            }

            // userID always has a value here, because the check above throws otherwise.
            return new ClaimsContext(applicationID, userID, sessionID, userName);
        }

        /// <summary>
        /// Null when no ClaimTypes.Name claim was present.
        /// </summary>
        public string UserName { get; }
    }
}
