/*
 * Runs TaskManagerHostService under WindowsServiceHost.
 */
using IxlaNo.WindowsService;

namespace TaskManagerHost
{
	public class Program
	{
		public static void Main(string[] args)
		{
			WindowsServiceHost.Host(new TaskManagerHostService());
		}
	}
}
