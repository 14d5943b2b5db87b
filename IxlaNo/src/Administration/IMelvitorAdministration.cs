/*
 * Declares the WCF administration contract for reading health status and the listed web services,
 * with message protection level set to None.
 */
using System.Collections.Generic;
using System.Net.Security;
using System.ServiceModel;
using IxlaNo.IdentityModel.Configuration;

namespace IxlaNo.Administration
{
	[ServiceContract( Namespace = "http://ixlano.com", ProtectionLevel = ProtectionLevel.None )]
	public interface IMelvitorAdministration
	{
		[OperationContract]
		MelvitorHealthStatus GetStatus();
		[OperationContract]
		List<WebServiceDefinition> GetWebServices();
	}
}
