/*
 * WCF contract for listing caches by name, reading one cache's metadata and flushing a named
 * cache.
 */
using System;
using System.ServiceModel;

namespace IxlaNo.Caching
{
	[ServiceContract( Namespace = "http://ixlano.com" )]
	public interface ICachingManager
	{
		[OperationContract]
		String[] GetCacheNames();
		
		[OperationContract]
		CacheMetaInfo GetCacheInfo( String name );

	    [OperationContract]
	    void FlushCache(string name);
    }
}
