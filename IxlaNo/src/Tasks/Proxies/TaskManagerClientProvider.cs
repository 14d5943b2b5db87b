/*
 * Supplies ITaskManager clients through InsecureClientProvider, passing the given URI to its base.
 */
using System.ServiceModel.Channels;
using IxlaNo.Wcf;

namespace IxlaNo.Tasks.Proxies
{
	public class TaskManagerClientProvider : InsecureClientProvider<ITaskManager>
	{
		public TaskManagerClientProvider(string uri)
			: base(uri)
		{
		}
	}
}
