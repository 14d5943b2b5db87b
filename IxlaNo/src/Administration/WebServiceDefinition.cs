/*
 * Identifies a web service by contract name and relying-party configuration, sent over WCF and
 * compared by value.
 */
using System.Runtime.Serialization;
using IxlaNo.IdentityModel.Configuration;

namespace IxlaNo.Administration
{
	[DataContract( Namespace = "http://ixlano.com" )]
	public class WebServiceDefinition
		: System.IEquatable<WebServiceDefinition>
	{
		public WebServiceDefinition()
		{
		}

		public WebServiceDefinition( string contract, string uri )
		{
			this.Contract = contract;
			// The uri-only form builds a RelyingPartyConfiguration holding just that Uri.
			this.RelyingPartyConfig = new RelyingPartyConfiguration { Uri = uri };
		}

		public WebServiceDefinition( string contract, RelyingPartyConfiguration relyingPartyConfig )
		{
			this.Contract = contract;
			this.RelyingPartyConfig = relyingPartyConfig;
		}

		[DataMember]
		public string Contract { get; set; }

		[DataMember]
		public RelyingPartyConfiguration RelyingPartyConfig { get; set; }

		/// <summary>
		/// Contracts are compared with StringCompare.EqualTreatingNullOrWhiteSpaceAsEmpty first,
		/// then the configurations. This side's Equals decides when its configuration is non-null,
		/// and two null configurations count as equal. E.g. the same contract with one null and one
		/// set configuration is unequal.
		/// </summary>
		public bool Equals( WebServiceDefinition other )
		{
			if( other == null )
			{
				return false;
			}

			var contractEqual = StringCompare.EqualTreatingNullOrWhiteSpaceAsEmpty( this.Contract, other.Contract );

			if( contractEqual )
			{
				if( this.RelyingPartyConfig != null )
				{
					contractEqual = this.RelyingPartyConfig.Equals( other.RelyingPartyConfig );
				}
				else
				{
					contractEqual = other.RelyingPartyConfig == null;
				}
			}

			return contractEqual;
		}

		public override bool Equals( object obj )
		{
			if( obj == null )
			{
				return false;
			}

			return obj is WebServiceDefinition && this.Equals( ( obj as WebServiceDefinition ) );
		}

		/// <summary>
		/// Every instance hashes to 1, which agrees with Equals for any pair and leaves hash-based
		/// collections to tell instances apart through Equals alone.
		/// </summary>
		public override int GetHashCode()
		{
			return 1;
		}
	}
}
