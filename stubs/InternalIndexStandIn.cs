// Stand-in for an outside service: the insecure internal index (IInternalIndex) is another
// program, not in this repository. It serves the record groups, relations and sites a test puts
// into it; the paged and record-info queries are not served.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using IxlaNo.Wcf;
using Spicy.Primitives;

namespace Stubs
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Single)]
    public class InternalIndexStandIn : IInternalIndex
    {
        private readonly RecordGroupGraph _graph;
        private readonly SiteLookupInfo[] _sites;

        public InternalIndexStandIn(RecordGroupGraph graph, SiteLookupInfo[] sites)
        {
            _graph = graph;
            _sites = sites;
        }

        /// <summary>
        /// Opens an insecure net.tcp host for this instance at uri.
        /// </summary>
        public ServiceHostWrapper Host(string uri)
        {
            return new ServiceHostWrapper(typeof(IInternalIndex), this, new InsecureServiceHostBuilder(uri));
        }

        public RecordGroupInfosPage GetRecordGroupInfosPage(IEnumerable<FieldFilter> fieldFilters, int minRecords, int minRelations, int startIndex, int maxRows)
        {
            throw new NotSupportedException();
        }

        public ICollection<RecordGroupRelation> GetRecordGroupRelations(Guid recordGroupID)
        {
            return _graph.GetRecordGroupRelationsToGroup(recordGroupID).ToList();
        }

        public RecordGroup GetRecordGroup(Guid recordGroupID)
        {
            return _graph.ContainsRecordGroup(recordGroupID) ? _graph.GetRecordGroup(recordGroupID) : null;
        }

        public ICollection<RecordInfo> GetRecordInfos(IEnumerable<Record> records)
        {
            throw new NotSupportedException();
        }

        public ICollection<SiteLookupInfo> GetSiteLookupInfos()
        {
            return _sites;
        }

        public ICollection<ManualReviewLink> GetManualReviewLinks(Guid recordId)
        {
            throw new NotSupportedException();
        }
    }
}
