/*
 * XML-serialized caching settings for one concept, where EnableQueryCaching may be left unset.
 */
using System.Xml.Serialization;

namespace IxlaNo.Caching
{
	public class CachingStoreConfiguration
	{
		[XmlAttribute]
		public string ConceptName { get; set; }

		[XmlAttribute]
		public bool EnableCaching { get; set; }

		[XmlIgnore]
		public bool? EnableQueryCaching { get; set; }

		[XmlAttribute]
		public int CacheSize { get; set; }

		[XmlAttribute]
		public int QueryCacheSize { get; set; }

		[XmlAttribute("EnableQueryCaching")]
		public bool EnableQueryCachingValue
		{
			get { return EnableQueryCaching ?? false; }
			set { EnableQueryCaching = value; }
		}

		/// <summary>
		/// Follows XmlSerializer's Specified convention: the EnableQueryCaching attribute is
		/// written only when a value is set, and a missing attribute leaves it null.
		/// </summary>
		[XmlIgnore]
		public bool EnableQueryCachingValueSpecified { get { return EnableQueryCaching.HasValue; } }
	}
}
