/*
 * Makes a WCF host build a claims principal from an identity message header on every call and hand
 * it to WCF as the principal for that call.
 */
using System;
using System.IdentityModel.Selectors;
using System.Security.Claims;
using System.Security.Principal;
using System.Security.Policy;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace IxlaNo.Wcf
{
    public class ThreadPrincipalServiceHostConfiguration : IServiceHostConfiguration
    {
        public void Configure(ServiceHost host)
        {
            host.Authorization.ServiceAuthorizationManager = new ServiceAuthorizationManager();
            // In Custom mode, WCF takes the principal from the "Principal" entry that CheckAccess
            // stores in the authorization context.
            host.Authorization.PrincipalPermissionMode = PrincipalPermissionMode.Custom;
        }

        private class ServiceAuthorizationManager : System.ServiceModel.ServiceAuthorizationManager
        {
            public override bool CheckAccess(OperationContext operationContext)
            {
                // The user, application and optional session values of the identity header become
                // claims under custom claim types.
                var header =
                    IdentityHeader.FromMessageHeader(System.ServiceModel.OperationContext.Current.IncomingMessageHeaders);

                var identity = new ClaimsIdentity("Certificate");
                identity.AddClaim(new Claim("http://ixlano.com/userId", header.UserId.ToString()));
                identity.AddClaim(new Claim("http://ixlano.com/applicationId", header.ApplicationId.ToString()));

                if (header.SessionId.HasValue)
                {
                    identity.AddClaim(new Claim("http://ixlano.com/sessionId", header.SessionId.ToString()));
                }

                operationContext.ServiceSecurityContext.AuthorizationContext.Properties["Principal"] = new ClaimsPrincipal(identity);
                // Access is granted for every call; this manager only supplies the principal and
                // rejects nothing.
                return true;
            }
        }
    }
}
