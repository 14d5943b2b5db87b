/*
 * Keyed collections for fetching tasks from several instances of one task type at once. Callers
 * work with instance names. NextTasksParametersByHandle.Create turns those names into handles for
 * TTask, and TasksByInstanceName rebuilds an instance-name map from the handle-keyed result,
 * checking that each handle names TTask.
 */
using System.Collections.Generic;

namespace IxlaNo.Tasks
{
    public class TasksByInstanceName<TTask> : Dictionary<string, TTask[]> where TTask : Task, new()
    {
        public TasksByInstanceName() { }

        public TasksByInstanceName(TasksByHandle source)
        {
            // A null source yields an empty map.
            if (source != null)
            {
                var taskName = typeof(TTask).Name;

                foreach (var pair in source)
                {
                    if (pair.Key.TaskName != taskName)
                        throw new System.ArgumentException(string.Format("Unexpected task name: '{0}' instead than '{1}'", pair.Key.TaskName, taskName));
                    // Elements that are not TTask become null through the as cast.
                    Add(pair.Key.InstanceName, System.Array.ConvertAll(pair.Value, task => task as TTask));
                }
            }
        }
    }

    public class NextTasksParametersByInstanceName : Dictionary<string, NextTasksParameters>
    {
        public NextTasksParametersByInstanceName() { }
    }

    /// <summary>
    /// These contract names fix how each entry serializes: Item elements with Handle and Tasks
    /// children.
    /// </summary>
    [System.Runtime.Serialization.CollectionDataContractAttribute(Namespace = "http://ixlano.com", ItemName = "Item", KeyName = "Handle", ValueName = "Tasks")]
    public class TasksByHandle : Dictionary<TaskTableHandle, Task[]>
    {
        public TasksByHandle() { }
    }

    [System.Runtime.Serialization.CollectionDataContractAttribute(Namespace = "http://ixlano.com", ItemName = "Item", KeyName = "Handle", ValueName = "NextTaskParameters")]
    public class NextTasksParametersByHandle : Dictionary<TaskTableHandle, NextTasksParameters>
    {
        public static NextTasksParametersByHandle Create<TTask>(NextTasksParametersByInstanceName nextTasksParametersByInstanceName) where TTask : Task
        {
            var parameters = new NextTasksParametersByHandle();
            // A null input yields an empty map instead of throwing.
            if (nextTasksParametersByInstanceName != null)
            {
                var taskType = typeof(TTask);
                foreach (var pair in nextTasksParametersByInstanceName)
                    parameters.Add(new TaskTableHandle(taskType, pair.Key), pair.Value);
            }
            return parameters;
        }

        public NextTasksParametersByHandle() { }
    }

    [System.Runtime.Serialization.DataContractAttribute(Namespace = "http://ixlano.com")]
    public class NextTasksParameters
    {
        [System.Runtime.Serialization.DataMemberAttribute]
        public int MaxTasks { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute]
        public int MaxTaskPriority { get; set; }
    }
}
