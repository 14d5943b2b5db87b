/*
 * Health levels as a WCF data contract enum; the default value 0 is Unresponsive.
 */
using System.Runtime.Serialization;

namespace IxlaNo.Administration
{
	[DataContract( Namespace = "http://ixlano.com" )]
	public enum MelvitorHealthStatus
	{
		[EnumMember]
		Unresponsive = 0,
		[EnumMember]
		Healthy = 1,
		[EnumMember]
		NonCriticalError = 2,
		[EnumMember]
		CriticalError = 3
	}
}
