/*
 * Data-contract snapshot of one cache's counters, filled by CachingManager.GetCacheInfo from a
 * managed cache.
 */
using System.Runtime.Serialization;

namespace IxlaNo.Caching
{
	[DataContract(Namespace = "http://ixlano.com")]
	public class CacheMetaInfo
	{
		[DataMember]
		public string Name { get; set; }
		[DataMember]
		public long Hits { get; set; }
		[DataMember]
		public long Misses { get; set; }
		[DataMember]
		public long Evictions { get; set; }
		[DataMember]
		public long Objects { get; set; }
		[DataMember]
		public long Capacity { get; set; }
		/// <summary>
		/// Not serialized but computed on each read: 3 hits and 1 miss give 0.75, and no lookups at
		/// all give 0 rather than a division by zero.
		/// </summary>
		public decimal HitRate { get { return (Hits + Misses == 0) ? 0.0m : (decimal)Hits / (Hits + Misses); } }

		[DataMember]
		public bool IsStatic { get; set; }
	}

}
