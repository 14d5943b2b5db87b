/*
 * Fans a task out by looking up the output table names registered for TTask and inserting the same
 * task object into the task table each name resolves to.
 */
using System;

namespace IxlaNo.Tasks.Server
{
    internal class DemultiplexingTaskTableProcessor<TTask> : ITaskProcessor<TTask> where TTask : Task, new()
    {
        private ITaskTableProvider _taskTableProvider;
        private IDemultiplexingOutputStore _demultiplexRegisterStore;

        public DemultiplexingTaskTableProcessor(ITaskTableProvider taskTableProvider, IDemultiplexingOutputStore demultiplexRegisterStore)
        {
            _taskTableProvider = taskTableProvider;
            _demultiplexRegisterStore = demultiplexRegisterStore;
        }
        
        public void ProcessTask(TTask task)
        {
            if(task == null)
            {
                throw new ArgumentNullException();
            }

            // The lookup uses the generic type argument, not task.GetType(), so an instance of a
            // derived type still goes to TTask's outputs. An empty list inserts nothing.
            var outputs = _demultiplexRegisterStore.GetOutputs(typeof(TTask));
            foreach (var output in outputs)
            {
                _taskTableProvider.GetTaskTable<TTask>(output).InsertTask(task);
            }
        }
    }
}
