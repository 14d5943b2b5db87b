/*
 * Start reads the service and task configurations and builds a TaskManagerService for four Spicy
 * task types over a SQL tasks database. It then opens that service as a WCF host at the configured
 * address and creates the administration host. Dispose tears these down in the reverse order of
 * creation, skipping any that are null and clearing the fields afterwards.
 */
using System.Linq;
using IxlaNo.Administration;
using IxlaNo.Configuration;
using IxlaNo.Data;
using IxlaNo.Tasks;
using IxlaNo.Tasks.Configuration;
using IxlaNo.Tasks.Server;
using IxlaNo.Wcf;
using IxlaNo.WindowsService;
using Spicy.Tasks;

namespace TaskManagerHost
{
	/// <summary>
	/// Hosts the task manager service for the Spicy task types at the configured address, and the
	/// administration endpoint beside it.
	/// </summary>
	public class TaskManagerHostService : IService
	{
		private TaskManagerService _taskManagerService;
		private ServiceHostWrapper _taskManagerServiceHost;
		private AdministrationServiceHost _administrationServiceHost;

		public void Start()
		{
			var configurationProvider = new TaskManagerServiceConfigurationProvider();
			var configuration = configurationProvider.Read();
			var taskConfiguration = ConfigurationStore.Instance.GetSerializableSection<TaskConfiguration>(true);

			// One database context is shared by the task table factory and the demultiplexing
			// output store.
			var db = new SqlDatabaseContext(configuration.TasksDatabase);
			var taskTypes = new[] { typeof(RecordLinkingTask), typeof(DeleteRecordTask), typeof(ReceiveRecordGroupMutationsTask), typeof(SendLinkingGuidanceTask) };

			_taskManagerService = new TaskManagerService(taskTypes, configurationProvider, taskConfiguration.TaskDispatchers.ToList(), new DatabaseTaskTableFactory(db), new DatabaseDemultiplexingOutputStore(db));
			// ServiceHostWrapper opens the host in its constructor, so calls can arrive as soon as
			// this line returns; the service instance must already exist.
			_taskManagerServiceHost = new ServiceHostWrapper(typeof(ITaskManager), _taskManagerService, new InsecureServiceHostBuilder(configuration.TaskManagerService));
			_administrationServiceHost = new AdministrationServiceHost();
		}

		/// <summary>
		/// Also called after a failed start, so anything not yet created is skipped.
		/// </summary>
		public void Dispose()
		{
			// The hosts are closed before the service object they serve is disposed.
			if(_administrationServiceHost != null)
				_administrationServiceHost.Dispose();
			if(_taskManagerServiceHost != null)
				_taskManagerServiceHost.Dispose();
			if(_taskManagerService != null)
				_taskManagerService.Dispose();

			// Nulling the fields turns a second Dispose into a no-op.
			_administrationServiceHost = null;
			_taskManagerServiceHost = null;
			_taskManagerService = null;
		}
	}
}
