/*
 * Claim type identifiers for application, session, user name, user ID, super-user and
 * authentication-method claims. Issuing and checking code should both use these constants, because
 * claim types only match when their strings are identical.
 */
using System.IdentityModel.Claims;

namespace IxlaNo.IdentityModel
{
    public static class UserClaimTypes
    {
        public const string ApplicationID = "http://ixlano.com/applicationId";
        public const string SessionID = "http://ixlano.com/sessionId";
        public const string UserName = "http://ixlano.com/userName";
        public const string UserID = "http://ixlano.com/userId";
        public const string SuperUser = "http://ixlano.com/superUser";
        public const string AuthenticationMethod = "http://ixlano.com/authenticationMethod";
    }
}
