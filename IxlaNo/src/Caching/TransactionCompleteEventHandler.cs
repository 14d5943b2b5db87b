using System;

namespace IxlaNo.Caching
{
	/// <summary>
	/// An event handler for the TransactionComplete event that takes in an enlisted transaction ID and
	/// returns the cache statistics for that transaction. 
	/// </summary>
	public delegate void TransactionCompleteEventHandler(object sender, String transactionID, CacheStatistics cacheStatistics);
}
