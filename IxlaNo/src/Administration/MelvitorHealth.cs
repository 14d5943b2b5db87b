/*
 * Health report sent over WCF: a status value plus optional explanatory text.
 */
using System.Runtime.Serialization;

namespace IxlaNo.Administration
{
	[DataContract( Namespace = "http://ixlano.com" )]
	public class MelvitorHealth
	{
		[DataMember]
		public MelvitorHealthStatus Status { get; set; }

		[DataMember]
		public string Text { get; set; }
	}
}
