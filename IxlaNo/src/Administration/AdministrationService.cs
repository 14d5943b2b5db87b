using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;


namespace IxlaNo.Administration
{
	/// <summary>
	/// This class is defined as a single instance service, which is accessible by
	/// all request callers.
	/// </summary>
	[ServiceBehavior( InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple )]
	public class AdministrationService
		: IMelvitorAdministration
	{
		/// <summary>
		/// One instance serves all calls concurrently, so the health provider must be callable from
		/// several threads.
		/// </summary>
		private readonly IMelvitorHealthProvider _healthProvider;

		public AdministrationService( IMelvitorHealthProvider healthProvider )
		{
			this.WebServices = new List<WebServiceDefinition>();
			this._healthProvider = healthProvider;
		}

		public MelvitorHealthStatus GetStatus()
		{
			return this._healthProvider.GetMelvitorHealth().Status;
		}

		/// <summary>
		/// Returns the live list; callers in the same process share it, and anything that changes
		/// it while calls are running is not synchronized.
		/// </summary>
		public List<WebServiceDefinition> GetWebServices()
		{
			return this.WebServices;
		}

		public List<WebServiceDefinition> WebServices { get; set; }
	}
}
