/*
 * Hosts an AdministrationService over WCF behind a disposable wrapper, so its health status and
 * web-service list can be queried remotely. The endpoint address comes from the caller or, when
 * absent, from configuration. Health comes from the given provider or from a built-in one that
 * always reports Healthy.
 */
using System;
using IxlaNo.Configuration;
using IxlaNo.Wcf;


namespace IxlaNo.Administration
{
	public class AdministrationServiceHost
		: IDisposable
	{
		private readonly ServiceHostWrapper _administrationServiceHost;

		public AdministrationServiceHost()
			: this( new DefaultHealthProvider(), null )
		{
		}

		public AdministrationServiceHost( string administratorServiceUri )
			: this( new DefaultHealthProvider(), administratorServiceUri )
		{
		}

		public AdministrationServiceHost( IMelvitorHealthProvider healthProvider, string administratorServiceUri = null )
		{
			// A null or empty address falls back to the Uri read from the
			// AdministrationConfiguration section of ConfigurationStore.Instance.
			if( string.IsNullOrEmpty( administratorServiceUri ) )
			{
				administratorServiceUri = ConfigurationStore.Instance.GetSerializableSection<AdministrationConfiguration>( true ).Uri;
			}

			// The service is created before the wrapper, which hosts this exact instance; callers
			// reach it and fill its WebServices through Instance.
			this.Instance = new AdministrationService(healthProvider);
			this._administrationServiceHost = new ServiceHostWrapper( typeof( IMelvitorAdministration ), this.Instance, new InsecureServiceHostBuilder( administratorServiceUri ) );
		}
		private class DefaultHealthProvider : IMelvitorHealthProvider
		{
			public MelvitorHealth GetMelvitorHealth()
			{
				return new MelvitorHealth
				{
					Status = MelvitorHealthStatus.Healthy
				};
			}
		}

		public void Dispose()
		{
			if( this._administrationServiceHost != null )
			{
				this._administrationServiceHost.Dispose();
			}
		}

		public AdministrationService Instance { get; set; }
	}
}
