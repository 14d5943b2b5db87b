// Stand-in for an outside service: the entity-lookup service (IEntityLookup) is another program,
// not in this repository. It serves only the sites and service infos a test gives it.
using System;
using System.Linq;
using System.ServiceModel;
using IxlaNo.Wcf;
using Spicy.Primitives;

namespace Stubs
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Single)]
    public class EntityLookupStandIn : IEntityLookup
    {
        private readonly SiteLookupInfo[] _sites;
        private readonly SecureWebServiceLookupInfo _indexRequestService;
        private readonly SecureWebServiceLookupInfo _blindedRecordIndexService;

        public EntityLookupStandIn(SiteLookupInfo[] sites, SecureWebServiceLookupInfo indexRequestService, SecureWebServiceLookupInfo blindedRecordIndexService)
        {
            _sites = sites;
            _indexRequestService = indexRequestService;
            _blindedRecordIndexService = blindedRecordIndexService;
        }

        /// <summary>
        /// Number of calls received, so a test can see what a cache kept from reaching the service.
        /// </summary>
        public int Calls;

        /// <summary>
        /// Opens an insecure net.tcp host for this instance at uri.
        /// </summary>
        public ServiceHostWrapper Host(string uri)
        {
            return new ServiceHostWrapper(typeof(IEntityLookup), this, new InsecureServiceHostBuilder(uri));
        }

        public SecureWebServiceLookupInfo GetIndexRequestServiceLookupInfo()
        {
            Calls++;
            return _indexRequestService;
        }

        public SecureWebServiceLookupInfo GetBlindedRecordIndexServiceLookupInfo()
        {
            Calls++;
            return _blindedRecordIndexService;
        }

        public SiteLookupInfo GetSiteLookupInfoByDistinguishedName(string distinguishedName)
        {
            Calls++;
            return _sites.FirstOrDefault(s => s.DistinguishedName == distinguishedName);
        }

        public SiteLookupInfo GetSiteLookupInfoBySiteID(Guid siteID)
        {
            Calls++;
            return _sites.FirstOrDefault(s => s.SiteID == siteID);
        }

        public SiteLookupInfo[] GetSiteLookupInfos()
        {
            Calls++;
            return _sites;
        }
    }
}
