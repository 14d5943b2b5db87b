/*
 * Carries a caller's application, user and optional session identifiers, fixed at construction.
 */
using System;

namespace IxlaNo.IdentityModel
{
    public class UserContext
    {
        public UserContext(short applicationId, Guid? userId, Guid? sessionId = null)
        {
            UserID = userId;
            ApplicationID = applicationId;
            SessionID = sessionId;
        }

        public short ApplicationID { get; }

        public Guid? UserID { get; }

        public Guid? SessionID { get; }
    }
}
